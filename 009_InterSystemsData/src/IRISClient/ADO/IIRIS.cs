namespace InterSystems.Data.IRISClient.ADO {
  /// <summary>
  /// The native API's contract; IRIS implements it. No caller uses a member through the
  /// interface, so it declares none.
  /// </summary>
  public interface IIRIS {
  }
}
