/*
 * Shows Form1 modally and discards its result; the type also keys ConnectionList's resources.
 */
using InterSystems.Data.IRISClient;
using Microsoft.Win32;
using System.Windows.Forms;

namespace InterSystems {
   public class ConnectionNet {
      internal ConnectionNet() {
      }

      internal void ConnectionDialog() {
         Form1 con = new Form1();
         con.ShowDialog();
      }
   }


}
