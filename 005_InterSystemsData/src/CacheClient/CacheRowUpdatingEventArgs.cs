/*
 * Row-updating event data whose command properties accept and return CacheCommand.
 */
using System.Data;
using System.Data.Common;
using System.Security.Permissions;

namespace InterSystems.Data.CacheClient
{
	public sealed class CacheRowUpdatingEventArgs : System.Data.Common.RowUpdatingEventArgs
	{
		public CacheRowUpdatingEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping):
			base(row, command, statementType, tableMapping)
		{
		}

		protected override IDbCommand BaseCommand
		{
			get {return base.BaseCommand;}
			// The cast makes any command that is not a CacheCommand fail here with an
			// InvalidCastException.
			set {base.BaseCommand = (CacheCommand)value;}
		}

		public new CacheCommand Command
		{
			get {return (CacheCommand)base.Command;}
			set {base.Command = value;}
		}
	}

}
