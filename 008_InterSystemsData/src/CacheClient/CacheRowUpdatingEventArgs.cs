/*
 * Event data raised before a data adapter sends a row's command; it exposes that command as
 * CacheCommand for both reading and replacing, while the base class keeps the row, statement type
 * and table mapping.
 */
using System.Data;
using System.Data.Common;

namespace InterSystems.Data.CacheClient {
	/// <include file="Doc/Classes_Adapters_CacheRowUpdatingEventArgs.xml" path="class/clsdef/*"/>
  public sealed class CacheRowUpdatingEventArgs : RowUpdatingEventArgs {
    /// <include file="Doc/Classes_Adapters_CacheRowUpdatingEventArgs.xml" path="class/meth" />
    public CacheRowUpdatingEventArgs(
      DataRow row,
      IDbCommand command,
      StatementType statementType,
      DataTableMapping tableMapping
    ) : base(row, command, statementType, tableMapping) {
    }

    /// <include file="Doc/Classes_Adapters_CacheRowUpdatingEventArgs.xml" path="class/BaseCommand" />
    protected override IDbCommand BaseCommand {
      get { return base.BaseCommand; }
      // The cast makes assigning a command that is not a CacheCommand throw InvalidCastException,
      // so it is never stored.
      set { base.BaseCommand = (CacheCommand) value; }
    }

    /// <include file="Doc/Classes_Adapters_CacheRowUpdatingEventArgs.xml" path="class/Command" />
    new public CacheCommand Command {
      // Reading also casts, so a command of another type fails here as well.
      get { return (CacheCommand) base.Command; }
      set { base.Command = (IDbCommand) value; }
    }
  }  // public sealed class CacheRowUpdatingEventArgs
}
