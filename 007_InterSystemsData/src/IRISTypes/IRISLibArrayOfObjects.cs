namespace InterSystems.Data.IRISTypes
{
using IStub = InterSystems.Data.IRISClient.IIRISProxy;
using StandardClassMapEntry = InterSystems.Data.IRISClient.StandardClassMapEntry;
using StateClassMapEntry = InterSystems.Data.IRISClient.StateClassMapEntry;
using ConnectionClassMapEntry = InterSystems.Data.IRISClient.ConnectionClassMapEntry;
using IClassMapEntry = InterSystems.Data.IRISClient.IClassMapEntry;
using ClassMapType = InterSystems.Data.IRISClient.ClassMapType;
using IExtraJournal = System.Collections.Generic.IList<string>;
using ICollectionOfListOfLong = System.Collections.Generic.ICollection<System.Collections.Generic.List<long>>;
using ICollectionOfListOfBool = System.Collections.Generic.ICollection<System.Collections.Generic.List<bool>>;
using ICollectionOfListOfDecimal = System.Collections.Generic.ICollection<System.Collections.Generic.List<System.Decimal>>;
using ICollectionOfListOfDateTime = System.Collections.Generic.ICollection<System.Collections.Generic.List<System.DateTime>>;
using ICollectionOfListOfString = System.Collections.Generic.ICollection<System.Collections.Generic.List<string>>;
using ILogger = InterSystems.Extensions.Logging.ILogger;

/// <summary>Bind proxy for the IRISLibArrayOfObjects class.</summary>
public class IRISLibArrayOfObjects: IRISArrayOfObjects {
  /// <summary>Creates a new bind proxy for system library class %Library.ArrayOfObjects.</summary>
  /// <param name="conn">IRIS connection object.</param>
  public IRISLibArrayOfObjects(InterSystems.Data.IRISClient.BindingsConnection conn): base(conn, "%Library.ArrayOfObjects")
    {}

  /// <summary>This is the default constructor for %Library.ArrayOfObjects</summary>
  public IRISLibArrayOfObjects(): base()
    {}
}
}
