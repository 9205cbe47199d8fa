/*
 * Wraps a list as an argument of the fixed list type, keeping the connection so that reading and
 * resetting build lists with the server's encoding and Unicode settings.
 */
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind.IO;

namespace InterSystems.Data.IRISTypes
{
  public class IRISSysListArgument : IRISArgument
  {
    /// <summary>
    /// Must be non-null before GetNext or SetValue, which read its encoding settings.
    /// </summary>
    private BindingsConnection myConn;
    private IRISSysList myVal;

    public IRISSysListArgument(BindingsConnection conn, IRISSysList val, bool byRef)
      : base(ClientTypeId.tList, byRef)
    {
      this.myConn = conn;
      this.myVal = val;
    }

    public IRISSysListArgument(BindingsConnection conn, IRISSysList val)
      : this(conn, val, false)
    {
    }

    public IRISSysListArgument(BindingsConnection conn, bool byRef)
      : base(ClientTypeId.tList, byRef)
    {
      this.myConn = conn;
      this.myVal = (IRISSysList) null;
    }

    public IRISSysListArgument(BindingsConnection conn)
      : this(conn, false)
    {
    }

    public IRISSysList Value
    {
      get
      {
        return this.myVal;
      }
    }

    public override object _Value
    {
      get
      {
        return (object) this.Value;
      }
    }

    internal override void PutNext(MsgWriter writer)
    {
      IRISSysList.PutNext(writer, this.myVal);
    }

    internal override void GetNext(MsgReader reader)
    {
      this.myVal = IRISSysList.GetNext(this.myConn.ServerEncoding, this.myConn.ServerUnicode, reader);
    }

    internal override void SetValue(IRISReference valueHolder)
    {
      IRISList irisList = valueHolder.GetIRISList();
      // A non-null list from the holder is wrapped; otherwise an empty list is created, so myVal
      // is never null after this call.
      this.myVal = (object) irisList != null ? new IRISSysList(this.myConn.ServerEncoding, this.myConn.ServerUnicode, this.myConn.ServerUnicode, irisList) : new IRISSysList(this.myConn.ServerEncoding, this.myConn.ServerUnicode, this.myConn.ServerUnicode);
    }

    internal override int LikelySerialSize
    {
      get
      {
        // Byte size plus 4, so 20 bytes gives 24, or 2 when no list is held.
        return this.myVal != null ? this.myVal.ByteSize + 4 : 2;
      }
    }

    internal override object ToServerType()
    {
      // A null list passes through as null; otherwise the native list is sent.
      return this.myVal == null ? (object) this.myVal : (object) this.myVal.NativeList;
    }
  }
}
