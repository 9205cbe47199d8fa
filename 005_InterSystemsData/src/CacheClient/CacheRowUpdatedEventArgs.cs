/*
 * Row-updated event data that re-exposes the base command as a CacheCommand.
 */
using System.Data;
using System.Data.Common;
using System.Security.Permissions;

namespace InterSystems.Data.CacheClient
{
	public sealed class CacheRowUpdatedEventArgs : System.Data.Common.RowUpdatedEventArgs
	{
		public CacheRowUpdatedEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping):
			base(row, command, statementType, tableMapping)
		{
		}

		public new CacheCommand Command
		{
			// The cast throws if the stored command is not a CacheCommand.
			get {return (CacheCommand)base.Command;}
		}
	}

}
