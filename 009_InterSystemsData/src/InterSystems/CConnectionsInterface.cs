/*
 * Keeps IRIS server connection settings in the Windows registry and drives the dialogs that pick a
 * server and collect credentials. All registry access goes through openserverkey or
 * openserversubkey. These use the current-user hive when bUser is true and the local-machine hive
 * otherwise, and fall back to the Wow6432Node path when the first path yields null. Server
 * definitions such as Address, Port and authentication settings are read from the machine hive.
 * Per-user choices such as the last server, user name, server password and last namespace sit in
 * the user hive. Most getters fall back to a default when a key or value is missing.
 */
using InterSystems.Data.IRISClient;
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Forms;

namespace InterSystems
{
	public class CConnectionsInterface
	{
		public CConnectionsInterface()
		{
		}

		/// <summary>
		/// Same as the titled overload with an empty title, which leaves Form1's m_Title unset.
		/// </summary>
		public static DialogResult InvokeDialog( ref string sConnName, ref string sConnString, ref string sNameSpace, 
		ref string sUserName, ref string sPassword )
		{
			return InvokeDialog( ref sConnName, ref sConnString, ref sNameSpace, ref sUserName, 
			ref sPassword, "" );
		}

		public static DialogResult InvokeDialog( ref string sConnName, ref string sConnString, 
		ref string sNameSpace, ref string sUserName, ref string sPassword, string sTitle )
		{
			DialogResult result;
			// The server list comes first when no connection string was passed or no last server
			// name is recorded; cancelling it returns that result at once and leaves every ref
			// argument untouched.
			if( "" == sConnString || "" == GetLastConnectionName() )
			{
				ConnectionList connList = new ConnectionList();
				connList.m_sConnName = sConnName;
				connList.m_Username = sUserName;
				connList.m_Password = sPassword;
				result = connList.ShowDialog();
				if( DialogResult.OK == result )
				{
					// Only credentials are copied back here; ConnectionList records the chosen
					// server itself as the last connection name.
					sUserName = connList.m_Username;
					sPassword = connList.m_Password;
				}
				else 
				{
					return result;
				}
			}

			// Form1 gets the caller's credentials or those just entered; on OK all five ref
			// arguments are overwritten from it, otherwise they keep their values.
			Form1 ilgDlg = new Form1();
			if( sTitle.Length > 0 )
			{
				ilgDlg.m_Title = sTitle;
			}
			ilgDlg.m_Username  = sUserName;
			ilgDlg.m_Password  = sPassword;
			result = ilgDlg.ShowDialog();
			if( DialogResult.OK == result )
			{
				sConnName    = ilgDlg.m_sConnName;
				sConnString  = ilgDlg.ConnectionString;
				sNameSpace   = ilgDlg.m_sNamespace;
				sUserName    = ilgDlg.m_Username;
				sPassword    = ilgDlg.m_Password;
			}
			return result;
		}


		/// <summary>
		/// In the user hive a write uses CreateSubKey, creating the key when absent, while a read
		/// uses OpenSubKey and yields null when absent. In the machine hive the key is only opened,
		/// writable if bwrite, never created. Null comes back when both paths fail.
		/// </summary>
		public static Microsoft.Win32.RegistryKey openserverkey( bool bwrite, bool bUser )
		{
			Microsoft.Win32.RegistryKey rkey = null;

			if( bUser )
			{
				if( bwrite )
				{
					rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey( @"Software\InterSystems\Cache\Servers");
					if (rkey == null)
					{
						rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Wow6432Node\InterSystems\Cache\Servers");
					}
				}
				else
				{
					rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey( @"Software\InterSystems\Cache\Servers");
					if (rkey == null)
					{
						rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Wow6432Node\InterSystems\Cache\Servers");
					}
				}
			}
			else
			{
				rkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\InterSystems\Cache\Servers", bwrite);
				if (rkey == null)
				{
					rkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\InterSystems\Cache\Servers", bwrite);
				}
			}

			return rkey;
		}

		public static Microsoft.Win32.RegistryKey openserversubkey(string subkey, bool bwrite, bool bUser )
		{
			Microsoft.Win32.RegistryKey rkey = null;
			if( bUser )
			{
				if( bwrite )
				{
					rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\InterSystems\Cache\Servers\" + subkey);
					if (rkey == null)
					{
						rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Wow6432Node\InterSystems\Cache\Servers\" + subkey);
					}
				}
				else
				{
					rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\InterSystems\Cache\Servers\" + subkey);
					if (rkey == null)
					{ 
						rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Wow6432Node\InterSystems\Cache\Servers\" + subkey);
					}
				}
			}
			else
			{
				rkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\InterSystems\Cache\Servers\" + subkey, bwrite);
				if (rkey == null)
				{
					rkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\InterSystems\Cache\Servers\" + subkey, bwrite);
				}
			}

			return rkey;
		}

		public static string GetLastConnectionName()
		{
			Microsoft.Win32.RegistryKey rkey = openserverkey( false, true );

			if( null == rkey )
				return "";			
			return rkey.GetValue("Last Server Name", "" ).ToString();
		}


		public static void SetLastConnectionName( string sName )
		{
			Microsoft.Win32.RegistryKey rkey = openserverkey( true, true );



			if( null != rkey )
				rkey.SetValue( "Last Server Name", sName );

			return;		
		}

		/// <summary>
		/// Each ref argument changes only when its key opens and the read does not throw; a missing
		/// value sets it to the empty string rather than keeping its old content.
		/// </summary>
		public static void GetLastNSProjec( string sName, ref string sNamespace, ref string sProject )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sName, false, true );

			if( null != rkey )
			{
				try
				{
					sNamespace = rkey.GetValue("Last Namespace", "" ).ToString();
					sProject = rkey.GetValue("Last Project", "" ).ToString();
				}
				catch
				{
				}
			}

			return;		
		}

		public static void SetLastNSProjec( string sName, string sNamespace, string sProject )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sName, true, true );

			if( null != rkey )
			{
				rkey.SetValue( "Last Namespace", sNamespace );
				rkey.SetValue( "Last Project", sProject );
			}

			return;		
		}

		public static void DeleteConnFromRegistry(string ConnName)
		{
			Microsoft.Win32.RegistryKey rkey = openserverkey( true, false );
			if(rkey == null)
				return;

			string [] SubKeysName = rkey.GetSubKeyNames();
			foreach(string sSubKeyName in SubKeysName)
			{
				// Names match ignoring case, as the registry's own do; only the first match is
				// deleted.
				if(String.Compare(sSubKeyName, ConnName, true) == 0)
				{
					rkey.DeleteSubKey(sSubKeyName);
					return;
				}
			}
			return;
		}

		public static void AddConnToRegistry(string ConnName, string ipAdress, string PortNo)
		{
			Microsoft.Win32.RegistryKey rkey = openserverkey( true, false );
			if(rkey == null)
				return;

			// CreateSubKey also opens an existing entry, so adding a known name overwrites its
			// Address and Port and keeps its other values.
			RegistryKey rkeysub = rkey.CreateSubKey(ConnName);
			rkeysub.SetValue("Address", ipAdress);
			rkeysub.SetValue("Port", PortNo);
		}

		public static string  GetConnectionString( string sName )
		{
			string sConnStr = "";

			Microsoft.Win32.RegistryKey rkey = openserversubkey( sName, false, false );
			if( null == rkey )
			{
				// For an unregistered server, only a name equal to "local" in any letter case is
				// registered on the fly and returned; any other unknown name yields the empty
				// string. The string is returned even if AddConnToRegistry could not write the
				// entry.
				string sLName = sName;
				sLName = sLName.ToLower();
				if( 0 == sLName.CompareTo( "local" ) )
				{
					AddConnToRegistry( sName, "127.0.0.1", "1972" );
					sConnStr = "cn_iptcp:127.0.0.1[1972]:";
				}
				return sConnStr;
			}

			sConnStr  = "cn_iptcp:" 
				+  rkey.GetValue("Address", "").ToString()
				+ "[" 
				+  rkey.GetValue("Port", "").ToString()
				+ "]:";


			return sConnStr;
		}

		public static bool GetNameOfConnection( string sConStr, ref string sName )
		{
			Microsoft.Win32.RegistryKey rkey = openserverkey( false, false );
			string [] Subkeys;

			if(rkey == null)
			{
				sName = "";
				return false;
			}

			string sConStrLwr = sConStr.ToLower();
			int iPos = sConStrLwr.IndexOf( ":" );
			if( -1 != iPos )
			{
				iPos = sConStrLwr.IndexOf( ":", ++iPos );
			}
			if( -1 != iPos )
			{
				sConStrLwr = sConStrLwr.Remove( iPos+1, sConStrLwr.Length - iPos - 1 );
			}

			// Each registered server's string is rebuilt and compared lowercased, so the first
			// subkey whose address and port match wins; sName is cleared when none matches.
			Subkeys = rkey.GetSubKeyNames();
			foreach(string n in Subkeys)
			{
				string sConnStr = GetConnectionString( n );
				sConnStr = sConnStr.ToLower();
				if( 0 == sConnStr.CompareTo( sConStrLwr ) )
				{
					sName = n;
					return true;
				}
			}
			sName = "";
			return false;
		}

		/// <summary>
		/// Falls back to "_system" when the key or value is missing, the value is empty, or reading
		/// throws.
		/// </summary>
		public static string GetUserName()
		{
			Microsoft.Win32.RegistryKey rkey = openserverkey( false, true );
			string sName = "";


			try
			{
				if( null != rkey )
				{
					sName = rkey.GetValue("User Name", "" ).ToString();
				}
				if( 0 == sName.Length )
					sName = "_system";
			}
			catch
			{
				sName = "_system";
			}

			return sName;
		}

		public static void SetUserName( string sName )
		{
			Microsoft.Win32.RegistryKey rkey = openserverkey( true, true );
			if( null != rkey )
			{
				try
				{
					rkey.SetValue( "User Name", sName );
				}
				catch
				{
				}
			}

		}

		/// <summary>
		/// The Telnet, Comment, AuthenticationMethod, ConnectionSecurityLevel, ServerType and
		/// ServicePrincipalName accessors below use the machine hive per server. Their getters
		/// return sDefault when the key or value is missing or a read throws. Their setters only
		/// open, never create, so they write nothing for a server not already registered.
		/// </summary>
		public static string GetTelnetPort( string sConnectionName, string sDefault )
		{
			string sPort = sDefault;
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, false, false );
			if( null != rkey )
			{
				try
				{
					sPort = rkey.GetValue("Telnet", sDefault ).ToString();
				}
				catch
				{
				}
			}
			
			return sPort;
		}


		public static void SetTelnetPort( string sConnectionName, string sPort )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, true, false );

			if( null != rkey )
			{
				rkey.SetValue( "Telnet", sPort );
			}
		}

		public static string GetComment( string sConnectionName, string sDefault )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, false, false );
			string sComment = sDefault;
			if( null != rkey )
			{
				try
				{
					sComment = rkey.GetValue("Comment", sDefault ).ToString();
				}
				catch
				{
				}
			}
			return sComment;
		}


		public static void SetComment( string sConnectionName, string sComment )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, true, false );

			if( null != rkey )
			{
				rkey.SetValue( "Comment", sComment );
			}
		}
		/// <summary>
		/// ConnectionList passes "0" as the default, and a stored or defaulted "0" makes it show
		/// the Login dialog.
		/// </summary>
		public static string GetAuthenticationMethod( string sConnectionName, string sDefault )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, false, false );
			string sMethod = sDefault;
			if( null != rkey )
			{
				try
				{
					sMethod = rkey.GetValue("AuthenticationMethod", sDefault ).ToString();
				}
				catch
				{
				}
			}
			return sMethod;
		}
		public static void SetAuthenticationMethod( string sConnectionName, string sVal )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, true, false );

			if( null != rkey )
			{
				rkey.SetValue( "AuthenticationMethod", sVal );
			}
		}
		public static string GetConnectionSecurityLevel( string sConnectionName, string sDefault )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, false, false );
			string sSecurityLevel = sDefault;
			if( null != rkey )
			{
				try
				{
					sSecurityLevel = rkey.GetValue("ConnectionSecurityLevel", sDefault ).ToString();
				}
				catch
				{
				}
			}
			return sSecurityLevel;
		}
		public static void SetConnectionSecurityLevel( string sConnectionName, string sVal )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, true, false );

			if( null != rkey )
			{
				rkey.SetValue( "ConnectionSecurityLevel", sVal );
			}
		}
		public static string GetServerType( string sConnectionName, string sDefault )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, false, false );
			string sServerType = sDefault;
			if( null != rkey )
			{
				try
				{
					sServerType = rkey.GetValue("ServerType", sDefault ).ToString();
				}
				catch
				{
				}
			}
			return sServerType;
		}
		public static void SetServerType( string sConnectionName, string sVal )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, true, false );

			if( null != rkey )
			{
				rkey.SetValue( "ServerType", sVal );
			}
		}
		public static string GetServicePrincipalName( string sConnectionName, string sDefault )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, false, false );
			string sServicePrincipalName = sDefault;
			if( null != rkey )
			{
				try
				{
					sServicePrincipalName = rkey.GetValue("ServicePrincipalName", sDefault ).ToString();
				}
				catch
				{
				}
			}
			return sServicePrincipalName;
		}
		public static void SetServicePrincipalName( string sConnectionName, string sVal )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, true, false );

			if( null != rkey )
			{
				rkey.SetValue( "ServicePrincipalName", sVal );
			}
		}

		/// <summary>
		/// Server User Name, Server Password and Last Namespace are kept per server in the user
		/// hive, where setters create the subkey if needed.
		/// </summary>
		public static void SetServerUsername( string sConnectionName, string sName )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, true, true );

			if( null != rkey )
			{
				rkey.SetValue( "Server User Name", sName );
			}

		}
		public static string GetServerUsername( string sConnectionName, string sDefault )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, false, true );
			string sName = sDefault;

			if( null != rkey )
			{
				try
				{
					sName = rkey.GetValue("Server User Name", sDefault ).ToString();
				}
				catch
				{
				}
			}
			return sName;
		}
		public static void SetServerPassword( string sConnectionName, string sName )
		{
			string sEnc;
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, true, true );

			// An empty password is stored as is; any other is written only when PwdMgr.Encrypt
			// reports success, so on failure the earlier stored value stays.
			if( "" == sName )
			{
				rkey.SetValue( "Server Password", sName );
				return;
			}

			if( true == InterSystems.Security.PwdMgr.Encrypt( sName, out sEnc ) )
			{
				if( null != rkey )
				{
					rkey.SetValue( "Server Password", sEnc );
				}
			}

		}
		public static string GetServerPassword( string sConnectionName, string sDefault )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, false, true );
			string sDecrypted;
			string sPassword = sDefault;
			if( null != rkey )
			{
				try
				{
					sPassword = rkey.GetValue("Server Password", sDefault ).ToString();
				}
				catch
				{
				}
			}

			// Whatever was read, sDefault included, goes through PwdMgr.Decrypt; when it reports
			// failure the text is returned exactly as read.
			if( true == InterSystems.Security.PwdMgr.Decrypt( sPassword, out sDecrypted ) )
				return sDecrypted;
			return sPassword;
		}

		public static string GetLastNamespace( string sConnectionName, string sDefault )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, false, true );
			string sNamespace = sDefault;
			if( null != rkey )
			{
				try
				{
					sNamespace = rkey.GetValue("Last Namespace", sDefault ).ToString();
				}
				catch
				{
				}
			}
			return sNamespace;
		}

		public static void SetLastNamespace( string sConnectionName, string sVal )
		{
			Microsoft.Win32.RegistryKey rkey = openserversubkey( sConnectionName, true, true );

			if( null != rkey )
			{
				rkey.SetValue( "Last Namespace", sVal );
			}
		}

		/// <summary>
		/// On OK the entered credentials replace the ref arguments and true is returned; otherwise
		/// the arguments are left as they were.
		/// </summary>
		public static bool LoginDialog( string sConnectionName, ref string sUsername, ref string sPassword )
		{
			Login login = new Login( sConnectionName );
			DialogResult result = login.ShowDialog();
			if( DialogResult.OK == result )
			{
				sUsername = login.m_Username;
				sPassword = login.m_Password;
				return true;
			}
			return false;
		}

	}
}
