/*
 * A dialog for choosing an IRIS server connection and a namespace, which turns the choice into a
 * .NET connection string. Form1_Load looks for the last-used connection name among the registry
 * server subkeys and builds the address prefix from the matching one. FillUpList then connects
 * with that prefix and lists the namespaces. The Connect... button replaces the prefix and
 * credentials through ConnectionList and refills the list. OnOK joins prefix, namespace and
 * credentials into ConnectionString. The string fields on the form carry this state between the
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Resources;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using InterSystems.Security;
using InterSystems.Data.IRISTypeReferences;

namespace InterSystems
{
	internal class Form1 : Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnOK;
		internal static System.Resources.ResourceManager m_Resource = new System.Resources.ResourceManager(typeof(ConnectionNet));
		private System.Windows.Forms.ListBox listNamespace;

		/// <summary>
		/// Address prefix of the form "cn_iptcp:Address[Port]:", without the namespace; while it is
		/// empty, FillUpList lists nothing.
		/// </summary>
		internal string m_sConnStr;
		internal string m_sConnName;
		internal string m_sNamespace;
		internal string m_Username;
		internal string m_Password;
		internal string m_sTitle;
		internal bool m_bCacheSec;	// TRUE if server uses CacheSec authentication
		/// <summary>
		/// Stays empty until OnOK builds it; listNamespace_SelectedIndexChanged checks for that
		/// emptiness before editing it.
		/// </summary>
		internal string ConnectionString;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.TextBox edtServer;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Button btnName;

		internal Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// These strings start empty so the Length checks and == "" checks in Form1_Load,
			// FillUpList and OnOK work on them.
			m_sConnStr = "";
			m_sConnName = "";
			m_sConnStr = "";
			m_sConnName = "";
			m_sNamespace = "";
			m_Username = "";
			m_Password = "";
			ConnectionString = "";
			m_sTitle = "";
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.listNamespace = new System.Windows.Forms.ListBox();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.edtServer = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.btnName = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(384, 0);
			this.label1.TabIndex = 0;
			this.label1.Text = "Select an IRIS server and namespace from the list and enter your username and pas" +
				"sword.";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 56);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(288, 16);
			this.label2.TabIndex = 1;
			this.label2.Text = "Server: ";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 120);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(280, 23);
			this.label3.TabIndex = 4;
			this.label3.Text = "Namespace:";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 16);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(376, 32);
			this.label4.TabIndex = 0;
			this.label4.Text = "Select an IRIS server and namespace from the list and enter your username and pas" +
				"sword.";
			// 
			// listNamespace
			// 
			this.listNamespace.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.listNamespace.Location = new System.Drawing.Point(8, 120);
			this.listNamespace.Name = "listNamespace";
			this.listNamespace.Size = new System.Drawing.Size(288, 199);
			this.listNamespace.TabIndex = 5;
			this.listNamespace.DoubleClick += new System.EventHandler(this.listNamespace_DoubleClick);
			this.listNamespace.SelectedIndexChanged += new System.EventHandler(this.listNamespace_SelectedIndexChanged);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(320, 320);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 7;
			this.btnCancel.Text = "&Cancel";
			// 
			// btnOK
			// 
			this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Enabled = false;
			this.btnOK.Location = new System.Drawing.Point(320, 280);
			this.btnOK.Name = "btnOK";
			this.btnOK.TabIndex = 6;
			this.btnOK.Text = "&OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// edtServer
			// 
			this.edtServer.Location = new System.Drawing.Point(8, 80);
			this.edtServer.Name = "edtServer";
			this.edtServer.ReadOnly = true;
			this.edtServer.Size = new System.Drawing.Size(296, 20);
			this.edtServer.TabIndex = 2;
			this.edtServer.Text = "";
			this.edtServer.TextChanged += new System.EventHandler(this.edtServer_TextChanged);
			// 
			// btnName
			// 
			this.btnName.Location = new System.Drawing.Point(320, 80);
			this.btnName.Name = "btnName";
			this.btnName.TabIndex = 3;
			this.btnName.Text = "Connect...";
			this.btnName.Click += new System.EventHandler(this.btnName_Click);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(408, 365);
			this.Controls.Add(this.btnName);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.edtServer);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.listNamespace);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.DockPadding.All = 5;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Form1";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "IRIS Connection Manager";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void Form1_Load(object sender, System.EventArgs e)
		{
			if ( m_sTitle.Length>0 )
				this.Text = m_sTitle;

			string sConnName = CConnectionsInterface.GetLastConnectionName();
			m_sConnName = sConnName;
			// Credentials stored with the connection are looked up only when a last connection
			// exists and no username was set beforehand; a preset password is likewise kept.
			if ( (m_sConnName.Length > 0) && ("" == m_Username) )
			{	// Only use the Username and Password stored in Connections if the user has not supplied them in
				// The ConnectionNetWebBrowser constructor.
				m_Username=CConnectionsInterface.GetServerUsername(m_sConnName, m_Username);
				if ("" == m_Password)
					m_Password=CConnectionsInterface.GetServerPassword(m_sConnName, m_Password);
			}

			string sConnDisplayValue;
			string sConnAddress = "";
			// This value reaches m_bCacheSec only when a matching subkey is found; otherwise
			// m_bCacheSec keeps its prior value.
			bool bCacheSec = true;	// Assume CacheSec authentication.

			// If no server key is returned, m_sConnStr stays empty and the namespace list stays
			// empty until Connect... is used.
			Microsoft.Win32.RegistryKey theServerKey = CConnectionsInterface.openserverkey(false, false);
			if ( theServerKey != null )
			{	// Get the list of connections.	
				String[] sSubKeys=theServerKey.GetSubKeyNames();

				// Find the connection matching the last one used
				foreach(String sSubKey in sSubKeys)
				{
					using (Microsoft.Win32.RegistryKey ServerKey = theServerKey.OpenSubKey(sSubKey)) 
					{
						// Match against the last connection name ignoring case, as the registry
						// does; the first match ends the search.
						if ( String.Compare(sSubKey, sConnName, true) == 0 ) 
						{
							// For subkey "Dev" with Address "host1" and Port 1972, the box shows
							// "Dev (host1[1972])" and the prefix becomes "cn_iptcp:host1[1972]:".
							sConnDisplayValue = sSubKey;
							sConnDisplayValue += " (";
							sConnDisplayValue += ServerKey.GetValue("Address");
							sConnDisplayValue += "[";
							sConnDisplayValue += ServerKey.GetValue("Port");
							sConnDisplayValue += "])";
						
							edtServer.Text = sConnDisplayValue;

							sConnAddress = "cn_iptcp:";
							sConnAddress += ServerKey.GetValue("Address");
							sConnAddress += "[";
							sConnAddress += ServerKey.GetValue("Port");
							sConnAddress += "]:";

							// Determine if the instance uses CacheSec.  
							string sAuthM=CConnectionsInterface.GetAuthenticationMethod(sSubKey, "0");
							// A stored method of "0", which is also the fallback when none is
							// stored, keeps CacheSec on; any other value turns it off.
							if (sAuthM.CompareTo("0") != 0)
							{
								bCacheSec = false;
							}

							m_sConnName = sSubKey;
							m_sConnStr = sConnAddress;
							this.m_bCacheSec = bCacheSec;
							break;
						}
					}
				}
			}

			listNamespace.Items.Clear();
			FillUpList();
			listNamespace.Select();
			// Enter maps to OK, but OK stays disabled until a namespace is selected.
			this.AcceptButton = btnOK;
			this.CancelButton = btnCancel;
		}


		private void FillUpList()
		{
			listNamespace.Items.Clear();

			if (m_sConnStr.Length == 0)
				return;

			// The connection name is saved as last used before connecting, so it is kept even if
			// the user cancels a failed attempt.
			CConnectionsInterface.SetLastConnectionName(m_sConnName);
			bool bSuccess = false;
			string[] nameSpaces = null;

			InterSystems.Data.IRISClient.IRISConnection connection = new InterSystems.Data.IRISClient.IRISConnection();
			// The namespace slot is left empty, e.g. "cn_iptcp:host1[1972]::u:p", because listing
			// namespaces needs none.
			string connectionString = this.m_sConnStr + ":" + m_Username + ":" + m_Password;

			// The first attempt uses a timeout of 2; each Retry after a failure raises it to 30,
			// and the loop ends only on success or Cancel.
			int idleTimeout = 2;
			do
			{
				try
				{
					string dotNetConnectionString = InterSystems.Data.IRISClient.ConnectionUtil.GetDotNetConnectionString(connectionString);
					connection.ConnectionTimeout = idleTimeout;
					connection.ConnectionString = dotNetConnectionString;

					nameSpaces = connection.GetNamespaceList();

					bSuccess = true;
				}
				catch (System.Exception exc)
				{
					// Cancel returns with the list empty and OK disabled.
					if (System.Windows.Forms.DialogResult.Retry ==
						System.Windows.Forms.MessageBox.Show(exc.Message, "", System.Windows.Forms.MessageBoxButtons.RetryCancel))
						idleTimeout = 30;
					else
						return;
				}
			} while (!bSuccess);

			int itemIndex = -1;
			string lastNameSpace = CConnectionsInterface.GetLastNamespace(m_sConnName, "");

			if (nameSpaces != null)
			{
				for (int i = 0; i < nameSpaces.Length; i++)
				{
					int j = listNamespace.Items.Add(nameSpaces[i]);
					// The match is exact and case-sensitive; if several names match, the last one
					// added is selected.
					if (nameSpaces[i].CompareTo(lastNameSpace) == 0)
						itemIndex = j;
				}
			}

			if (-1 != itemIndex)
				listNamespace.SetSelected(itemIndex, true);
		}

		/// <summary>
		/// Reads and writes the caption directly, whereas m_sTitle is applied only in Form1_Load.
		/// </summary>
		internal string m_Title
		{
			get { return this.Text; }
			set { this.Text = value; }
		}


		private void OnOK()
		{
			m_sNamespace ="";
			if (listNamespace.SelectedItem != null)
				m_sNamespace = listNamespace.SelectedItem.ToString();
			// Reached by double-click, or by OK with nothing selected; the dialog reports this and
			// builds no connection string.
			if (m_sNamespace.Length == 0)
			{
				System.Windows.Forms.MessageBox.Show(Form1.m_Resource.GetString("IDS_NAMESPACE_SELECT", System.Threading.Thread.CurrentThread.CurrentUICulture),
						"", MessageBoxButtons.OK, MessageBoxIcon.Question);
				return;
			}

			// E.g. prefix "cn_iptcp:host1[1972]:" and namespace "APP" give
			// "cn_iptcp:host1[1972]:APP:u:p" before conversion.
			ConnectionString = m_sConnStr + m_sNamespace + ":" + m_Username + ":" + m_Password;
			ConnectionString = InterSystems.Data.IRISClient.ConnectionUtil.GetDotNetConnectionString(ConnectionString);
			CConnectionsInterface.SetLastNSProjec(m_sConnName, m_sNamespace, "");

			CConnectionsInterface.SetUserName(m_Username);

			btnOK.DialogResult = DialogResult.OK;
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			OnOK();
		}

		/// <summary>
		/// Keeps OK enabled only while an item is selected, and once ConnectionString exists,
		/// replaces its namespace with the new selection.
		/// </summary>
		private void listNamespace_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (listNamespace.SelectedItem == null)
			{
				btnOK.DialogResult = DialogResult.None;
				btnOK.Enabled = false;
				return;
			}
			btnOK.DialogResult = DialogResult.OK;
			btnOK.Enabled=true;

			m_sNamespace = (string) listNamespace.SelectedItem;

			if (ConnectionString == "") 	// Otherwise we would insert another namespace into the connection string
				return;

			// From "Server = h; Namespace = A; Port = 1", the text "Namespace = A;" is cut and ";
			// Namespace = B" appended. When Namespace is last, the text is cut to the end and
			// "Namespace = B" is appended without a separator.
			int nsStart = ConnectionString.IndexOf("Namespace = ");
			int nsEnd = ConnectionString.IndexOf(';', nsStart);
			int deleteCount;

			if (nsEnd == -1)
			{
				deleteCount = ConnectionString.Length - nsStart;
				ConnectionString = ConnectionString.Remove(nsStart, deleteCount);
				ConnectionString = ConnectionString + "Namespace = " + m_sNamespace;
			}
			else
			{
				deleteCount = nsEnd - nsStart + 1;
				ConnectionString = ConnectionString.Remove(nsStart, deleteCount);
				ConnectionString = ConnectionString + "; Namespace = " + m_sNamespace;
			}
		}

		/// <summary>
		/// Opens ConnectionList with the current values, passing the displayed server text as the
		/// name, and copies its results back only when it returns OK.
		/// </summary>
		private void btnName_Click(object sender, System.EventArgs e)
		{
			ConnectionList fConnList = new ConnectionList();
			fConnList.m_Username = m_Username;
			fConnList.m_sConnName = edtServer.Text;
			fConnList.m_sConnStr = m_sConnStr;
			DialogResult result = fConnList.ShowDialog();
			if (System.Windows.Forms.DialogResult.OK == result)
			{
				m_sConnName = fConnList.m_sConnName;
				m_sConnStr = fConnList.m_sConnStr;
				m_Username = fConnList.m_Username;
				m_Password = fConnList.m_Password;
				edtServer.Text = fConnList.m_sConnDispValue;
				listNamespace.Items.Clear();
				FillUpList();
			}
		}

		private void edtServer_TextChanged(object sender, System.EventArgs e)
		{

		}

		/// <summary>
		/// Double-click runs the same path as OK.
		/// </summary>
		private void listNamespace_DoubleClick(object sender, EventArgs e)
		{
			OnOK();
		}


	}
}
