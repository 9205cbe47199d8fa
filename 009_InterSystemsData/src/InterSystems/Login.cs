/*
 * Modal dialog that shows the connection name in its title and asks for a username and a masked
 * password. Both fields start empty and are filled only when OK is clicked, so after Cancel the
 * caller reads empty strings.
 */
using System;
using System.Windows.Forms;

namespace InterSystems
{
	/// <summary>
	/// Asks for the username and password of one saved server; they are in m_Username and
	/// m_Password after OK.
	/// </summary>
	internal class Login : Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox edtUsername;
		private System.Windows.Forms.TextBox edtPassword;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		internal string m_Username;
		internal string m_Password;

		internal Login(string sConnectionName)
		{
			InitializeComponent();
			this.Text = "Login: " + sConnectionName;
			m_Username = "";
			m_Password = "";
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.edtUsername = new System.Windows.Forms.TextBox();
			this.edtPassword = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			this.label1.Location = new System.Drawing.Point(8, 12);
			this.label1.Size = new System.Drawing.Size(72, 20);
			this.label1.Text = "&Username:";
			this.edtUsername.Location = new System.Drawing.Point(88, 8);
			this.edtUsername.Size = new System.Drawing.Size(200, 20);
			this.edtUsername.TabIndex = 1;
			this.label2.Location = new System.Drawing.Point(8, 44);
			this.label2.Size = new System.Drawing.Size(72, 20);
			this.label2.Text = "&Password:";
			this.edtPassword.Location = new System.Drawing.Point(88, 40);
			this.edtPassword.Size = new System.Drawing.Size(200, 20);
			this.edtPassword.PasswordChar = '*';
			this.edtPassword.TabIndex = 3;
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(132, 76);
			this.btnOK.TabIndex = 4;
			this.btnOK.Text = "&OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(213, 76);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "&Cancel";
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(296, 110);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
				this.label1, this.edtUsername, this.label2, this.edtPassword, this.btnOK, this.btnCancel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.ResumeLayout(false);
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			m_Username = edtUsername.Text;
			m_Password = edtPassword.Text;
		}
	}
}
