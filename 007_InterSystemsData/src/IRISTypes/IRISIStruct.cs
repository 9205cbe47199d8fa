/*
 * Declares a serial-object type that adds nothing to IRISSerialObject beyond a public
 * parameterless constructor.
 */
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ObjBind.MetaInfo;


namespace InterSystems.Data.IRISTypes
{
  public class IRISIStruct : IRISSerialObject
  {
    #region Constructors

    public IRISIStruct()
    {
    }

    #endregion Constructors
  }
}
