/*
 * Builds a table of Caché servers from the subkeys of a registry key opened by
 * CConnectionsInterface.openserverkey. Each subkey becomes one row holding the subkey's name and
 * its Address, Port and Last Namespace values. The constructor is private, so callers reach the
 * single shared instance through Instance.
 */
using Microsoft.Win32;
using System;
using System.Data;
using System.Data.Common;
using System.Security;
using System.Security.Permissions;
using System.Globalization;


namespace InterSystems.Data.CacheClient
{
	public sealed class CacheDataSourceEnumerator : DbDataSourceEnumerator
	{
		private CacheDataSourceEnumerator ()
		{
		}
		public override DataTable GetDataSources ()
		{
			DataTable obtTable = new DataTable ("CacheDataSources");
			obtTable.Locale = CultureInfo.InvariantCulture;
			obtTable.Columns.Add ("ServerName", typeof (String));
			obtTable.Columns.Add ("IPAddress", typeof (String));
			obtTable.Columns.Add ("Port", typeof (String));
			obtTable.Columns.Add ("Last Namespace", typeof (String));
			DataRow row = null;
			RegistryKey SKey = CConnectionsInterface.openserverkey (false, false);
			// When the server key can't be opened, the table is still returned, with its four
			// columns and no rows.
			if (SKey != null)
			{
				foreach (string key1 in SKey.GetSubKeyNames ())
				{
					RegistryKey key2 = SKey.OpenSubKey (key1);
					// The finally block releases each subkey handle even if filling its row
					// throws.
					try
					{
						row = obtTable.NewRow ();
						row [0] = key1;
						row [1] = key2.GetValue ("Address");
						row [2] = key2.GetValue ("Port");
						row [3] = key2.GetValue ("Last Namespace");
						obtTable.Rows.Add (row);
					}
					finally
					{
						if (key2 != null)
						{
							key2.Dispose ();
						}
					}
				}
			}
			// Columns are marked read-only only after all rows are added, so callers can't edit
			// the returned values.
			foreach (DataColumn column in obtTable.Columns) column.ReadOnly = true;
			return (obtTable);
		}
		public static CacheDataSourceEnumerator Instance
		{
			get
			{
				return (_instance);
			}
		}
		static readonly CacheDataSourceEnumerator _instance = new CacheDataSourceEnumerator ();
	}

}
