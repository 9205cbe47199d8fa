namespace InterSystems.Data.IRISTypes
{
using IExtraJournal = System.Collections.Generic.IList<string>;
using ICollectionOfListOfLong = System.Collections.Generic.ICollection<System.Collections.Generic.List<long>>;
using ICollectionOfListOfBool = System.Collections.Generic.ICollection<System.Collections.Generic.List<bool>>;
using ICollectionOfListOfDecimal = System.Collections.Generic.ICollection<System.Collections.Generic.List<System.Decimal>>;
using ICollectionOfListOfDateTime = System.Collections.Generic.ICollection<System.Collections.Generic.List<System.DateTime>>;
using ICollectionOfListOfString = System.Collections.Generic.ICollection<System.Collections.Generic.List<string>>;
using ILogger = InterSystems.Extensions.Logging.ILogger;
using NotifyCollectionChangedAction = System.Collections.Specialized.NotifyCollectionChangedAction;
using NotifyCollectionChangedEventArgs = System.Collections.Specialized.NotifyCollectionChangedEventArgs;
using NotifyCollectionChangedEventHandler = System.Collections.Specialized.NotifyCollectionChangedEventHandler;

/// <summary>Bind proxy for IRISArrayOfCurrency collection objects.</summary>
public class IRISArrayOfCurrency: IRISArrayOfDT<decimal?>
{
  #region Constructors/Destructors
  // constructors
  internal IRISArrayOfCurrency(): base(ClientTypeId.tCurrency)
    {}
  #endregion
}
}
