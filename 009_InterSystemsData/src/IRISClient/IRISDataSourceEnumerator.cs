/*
 * Lists server entries found under a registry key as rows of a DataTable, one row per subkey,
 * through a single shared enumerator instance that IRISFactory.CreateDataSourceEnumerator hands
 * out. GetDataSources builds a fresh table on each call, so changes a caller makes to one result
 * don't reach later calls.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace InterSystems.Data.IRISClient
{
    /// <summary>
    /// Provides a mechanism to enumerate all known Namespace Server instances. 
    /// </summary>
    /// <include file='doc\IRISDataSourceEnumerator.uex' path='docs/doc[@for="IRISDataSourceEnumerator"]/*'/>
    public sealed class IRISDataSourceEnumerator : DbDataSourceEnumerator
    {        
        /// <include file='doc\IRISDataSourceEnumerator.uex' path='docs/doc[@for="IRISDataSourceEnumerator.Instance"]/*'/>
        public static IRISDataSourceEnumerator Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Created once when the type is first used; the private constructor keeps this the only
        /// instance.
        /// </summary>
        private static readonly IRISDataSourceEnumerator _instance = new IRISDataSourceEnumerator();        
        
        /// private constructor
        private IRISDataSourceEnumerator()
        {
        }

        /// <include file='doc\IRISDataSourceEnumerator.uex' path='docs/doc[@for="IRISDataSourceEnumerator.GetDataSources"]/*'/>
        public override System.Data.DataTable GetDataSources()
        {
            // Create data sources DataTable      
            DataTable table = new DataTable("CacheDataSources");

            // Invariant culture keeps the table's string comparisons and sorting the same on every
            // machine.
            table.Locale = CultureInfo.InvariantCulture;
            table.Columns.Add("ServerName", typeof(System.String));
            table.Columns.Add("IPAddress", typeof(System.String));
            table.Columns.Add("Port", typeof(System.String));
            table.Columns.Add("Last Namespace", typeof(System.String));
            DataRow row = null;

            // Read the registry for the server keys
            Microsoft.Win32.RegistryKey serverkey = CConnectionsInterface.openserverkey(false, false);
            // With no server key the method still returns the table with its four columns and no
            // rows.
            if (serverkey != null) {
              foreach (string skey in serverkey.GetSubKeyNames())
              {
                using (Microsoft.Win32.RegistryKey key = serverkey.OpenSubKey(skey))
                {
                  row = table.NewRow();
                  // The subkey name becomes the server name; the other columns take the subkey's
                  // Address, Port and Last Namespace values.
                  row[0] = skey;
                  row[1] = key.GetValue("Address");
                  row[2] = key.GetValue("Port");
                  row[3] = key.GetValue("Last Namespace");
                  table.Rows.Add(row);
                }
              }
            }

            // Mark all DataColumns as read-only.
            foreach (DataColumn column in table.Columns)
            {
                // Columns are marked read-only after the rows are added, so filling the table
                // works but callers can't change the values afterwards.
                column.ReadOnly = true;
            }

            return table;
        }
    }
}
