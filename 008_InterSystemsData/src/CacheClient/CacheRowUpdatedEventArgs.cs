/*
 * Event data raised after a data adapter sends a row's command; it exposes the inherited command
 * as the provider's CacheCommand type, and the base class keeps all the state.
 */
using System.Data;
using System.Data.Common;

namespace InterSystems.Data.CacheClient {
	/// <include file="Doc/Classes_Adapters_CacheRowUpdatedEventArgs.xml" path="class/clsdef/*"/>
  public sealed class CacheRowUpdatedEventArgs : RowUpdatedEventArgs {
    /// <include file="Doc/Classes_Adapters_CacheRowUpdatedEventArgs.xml" path="class/meth" />
    public CacheRowUpdatedEventArgs(
      DataRow row,
      IDbCommand command,
      StatementType statementType,
      DataTableMapping tableMapping
    ) : base(row, command, statementType, tableMapping) {
    }

    /// <include file="Doc/Classes_Adapters_CacheRowUpdatedEventArgs.xml" path="class/Command" />
    new public CacheCommand Command {
      // The cast means a command of any other IDbCommand type throws InvalidCastException when
      // read here.
      get { return (CacheCommand) base.Command; }
    }
  }  // public sealed class CacheRowUpdatedEventArgs
}
