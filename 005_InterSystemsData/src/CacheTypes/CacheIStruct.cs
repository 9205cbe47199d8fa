using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.MetaInfo;


namespace InterSystems.Data.CacheTypes
{
  /// <summary>
  /// Adds nothing to the serial object.
  /// </summary>
  public class CacheIStruct : CacheSerialObject
  {
    #region Constructors

    public CacheIStruct()
    {
    }

    #endregion Constructors
  }
}
