/*
 * Lists the servers registered in the machine hive and preselects the last one used. On OK or a
 * double-click it splits the chosen entry back into a server name and connection string. The
 * chosen name is saved as the last connection. The Login dialog then runs only when the server's
 * AuthenticationMethod is "0" or unset, and the form closes with OK only when that step succeeds.
 */
using InterSystems.Data.IRISClient;
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace InterSystems
{
	/// <summary>
	/// Lets the ListBox show Item's text while carrying a tag along with it.
	/// </summary>
	internal class TaggedItem
	{
		internal TaggedItem( object Item, object Tag )
		{
			this.Item = Item;
			this.Tag = Tag;
		}

		private object Item;
		private object Tag;

		public override string ToString()
		{
			return Item.ToString();
		}
	}

	public class ConnectionList : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox listCon;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Label label1;
		private System.ComponentModel.Container components = null;
		internal string m_sConnName;
		internal string m_Username;
		internal string m_Password;
		internal string m_sConnStr;
		internal string m_sConnDispValue;
		internal InterSystems.Data.IRISClient.IRISConnection m_conn;

		static private System.Resources.ResourceManager m_Resource;

		internal ConnectionList()
		{
			InitializeComponent();
			m_Resource = new System.Resources.ResourceManager(typeof(ConnectionNet));
			m_conn = null;
		}


			

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.listCon = new System.Windows.Forms.ListBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// listCon
			// 
			this.listCon.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right);
			this.listCon.Location = new System.Drawing.Point(16, 24);
			this.listCon.Name = "listCon";
			this.listCon.Size = new System.Drawing.Size(264, 212);
			this.listCon.TabIndex = 1;
			this.listCon.DoubleClick += new System.EventHandler(this.listCon_DoubleClick);
			// 
			// btnOK
			// 
			this.btnOK.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.btnOK.Location = new System.Drawing.Point(296, 168);
			this.btnOK.Name = "btnOK";
			this.btnOK.TabIndex = 8;
			this.btnOK.Text = "&OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(296, 216);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 9;
			this.btnCancel.Text = "&Cancel";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(328, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Select an IRIS server from the list:";
			// 
			// ConnectionList
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(384, 261);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.listCon);
			this.Controls.Add(this.label1);
			this.MinimizeBox = false;
			this.Name = "ConnectionList";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "ConnectionList";
			this.Load += new System.EventHandler(this.ConnectionList_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void ConnectionList_Load(object sender, System.EventArgs e)
		{

			string username = CConnectionsInterface.GetUserName();

			// The caller sets m_sConnName before ShowDialog; when it is empty, the recorded last
			// connection name drives the preselection.
			string sLastConn = m_sConnName;
			if( 0 == sLastConn.Length)
				sLastConn = CConnectionsInterface.GetLastConnectionName();

			string sConnection;
			int nSelItem = -1;
			Microsoft.Win32.RegistryKey rkey = CConnectionsInterface.openserverkey( false, false );
			if( null != rkey )
			{
				foreach(string n in rkey.GetSubKeyNames())
				{
					Microsoft.Win32.RegistryKey rkeySub = rkey.OpenSubKey(n);
					try
					{
						// Display text has the form "name (address[port])", which connect parses
						// back.
						sConnection = n;
						sConnection += " (";
						sConnection += rkeySub.GetValue("Address")?.ToString();
						sConnection += "[";
						sConnection += rkeySub.GetValue("Port")?.ToString();
						sConnection += "])";
						string sAuth = CConnectionsInterface.GetAuthenticationMethod( n, "0" );
						int nTaggedItem = listCon.Items.Add(new TaggedItem( sConnection, sAuth ) );
						// The entry named like the last connection, ignoring case as the
						// registry does, is preselected, and the last match wins.
						if( 0 == String.Compare( n, sLastConn, true ) )
						{
							nSelItem = nTaggedItem;
						}
					}
					finally
					{
						if (rkeySub != null)
							((IDisposable)rkeySub).Dispose();
					}
				
				}
			}

			if( -1 != nSelItem )
			{
				listCon.SetSelected( nSelItem, true );
			}

			AcceptButton = btnOK;
			CancelButton = btnCancel;
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			if( connect() )
			{
				btnOK.DialogResult = DialogResult.OK;
				DialogResult = DialogResult.OK;
				Close();
			}
		}

		private bool connect()
		{
			string sConn = "";
			if (listCon.SelectedItem == null)
				return false;
			sConn = listCon.SelectedItem.ToString();
			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

			int nPos = sConn.IndexOf(" (");
			int nPosNew = nPos;
			while( nPosNew > 0 )
			{
				nPosNew = sConn.IndexOf( " (", nPos+1 );
				if( nPosNew > 0 )
				{
					nPos = nPosNew;
				}
				else
				{
					break;
				}
			}

			m_sConnDispValue = sConn;
			m_sConnName = sConn.Remove(nPos, sConn.Length - nPos);
			string sAddrPort = sConn.Remove(0, nPos+2);
			sAddrPort = sAddrPort.Remove(sAddrPort.Length-1, 1);
			sAddrPort += ":";
			m_sConnStr = "cn_iptcp:" + sAddrPort;
			// This is saved before the login step, so it is recorded even when the login is
			// cancelled.
			CConnectionsInterface.SetLastConnectionName(m_sConnName);

			string sAuth = CConnectionsInterface.GetAuthenticationMethod( m_sConnName, "0" );
			if( sAuth.CompareTo( "0" ) != 0 )
			{
				return true;
			}
			else
			{
				return CConnectionsInterface.LoginDialog( m_sConnName, ref m_Username, ref m_Password );
			}
		}



		/// <summary>
		/// Same as btnOK_Click: when connect fails, the dialog stays open.
		/// </summary>
		private void listCon_DoubleClick(object sender, System.EventArgs e)
		{
			if( connect() )
			{
				btnOK.DialogResult = DialogResult.OK;
				DialogResult = DialogResult.OK;
				Close();
			}		
		}
	}
}
