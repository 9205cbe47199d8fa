namespace InterSystems.Data.IRISClient.ObjBind
{
  /// <summary>
  /// Source language DotNetGenerator writes the proxy classes in.
  /// </summary>
  public enum GenerationType
  {
    GenCSharp,
    GenVB
  }
}
