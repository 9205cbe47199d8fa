/*
 * Holds the connection and one IRISBufferWrite built from its ConnectionInfo, which subclasses
 * such as OutStream fill and send as wire messages.
 */
using InterSystems.Data.IRISClient.List;

namespace InterSystems.Data.IRISClient {
  /**
   * Wire message stream implementation.
   */
  internal class WireStream
  {
    internal InterSystems.Data.IRISClient.List.IRISBufferWrite wire;
    internal IRISADOConnection connection;
    internal WireStream(IRISADOConnection conn)
    {
      wire = new InterSystems.Data.IRISClient.List.IRISBufferWrite(conn.ConnectionInfo);
      connection = conn;
    }
  }

}
