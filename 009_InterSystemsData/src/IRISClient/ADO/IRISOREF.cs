namespace InterSystems.Data.IRISClient.ADO {
  /// <summary>
  /// A server object reference decoded from a list item (DBList.GetObject with acceptOREF). The
  /// native API maps it to its client object through the connection's registry.
  /// </summary>
  internal sealed class IRISOREF {
    internal string oref;

    internal IRISOREF(string oref) {
      this.oref = oref;
    }
  }
}
