/*
 * Stores and reads connection settings in the Windows registry and shows the modal forms that let
 * a client pick or edit a connection. Shared connection definitions (address, port, telnet port,
 * comment, authentication method, security level, server type, principal name) are subkeys of a
 * Servers key under HKEY_LOCAL_MACHINE. Per-user choices (last server name, user name, server user
 * name and password, last namespace and project) sit under the same path in HKEY_CURRENT_USER.
 * Every registry access goes through openserverkey or openserversubkey, which try the plain
 * Software path first and then the Wow6432Node path. Most readers fall back to a default when a
 * key or value is missing, and most writers skip the write when the key cannot be opened.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace InterSystems
{
    /// <summary>
    /// Class definition used by other client applications to access the Cache (R) .NET Connection Wizard
    /// </summary>
    public class CConnectionsInterface
    {
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //  InvokeDialog syncronizes registry entries and connection strings
        //
        ///////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Invoke Connection Dialog
        /// </summary>
        /// <param name="sConnName">Name of connection this is a ref parameter.</param>
        /// <param name="sConnString">Connection string passed as a ref parameter; the connection list is shown first if it is "" or no last connection is stored.</param>
        /// <param name="sNameSpace" >Ref parameter.</param>
        /// <param name="sUserName"> Username value of connection passed as a ref parameter.</param>
        /// <param name="sPassword"> Password value of connection passed as a ref parameter.</param>
        /// <returns>Returns DialogResult</returns> 
        public static DialogResult InvokeDialog( ref string sConnName, ref string sConnString, ref string sNameSpace, ref string sUserName, ref string sPassword ) 
        {
            // Delegates with an empty title, which the full overload takes to mean the form keeps
            // its own title.
            return InvokeDialog( ref sConnName, ref sConnString, ref sNameSpace, ref sUserName, ref sPassword, "" );
        }
        /// <summary>
        /// Invoke Connection Dialog with a title
        /// </summary>
        /// <param name="sConnName">Name of connection this is a ref parameter.</param>
        /// <param name="sConnString">Connection string passed as a ref parameter; the connection list is shown first if it is "" or no last connection is stored.</param>
        /// <param name="sNameSpace" >Ref parameter.</param>
        /// <param name="sUserName"> Username value of connection passed as a ref parameter.</param>
        /// <param name="sPassword"> Password value of connection passed as a ref parameter.</param>
        /// <param name="sTitle"> Title of the dialog, ignored if empty.</param>
        /// <returns>Returns DialogResult</returns> 
        public static DialogResult InvokeDialog( ref string sConnName, ref string sConnString, ref string sNameSpace, ref string sUserName, ref string sPassword, string sTitle ) 
        {
            DialogResult dres ;
            // The connection list is shown first when the caller has no connection string yet or
            // no last server name is stored for the current user; otherwise the caller goes
            // straight to the connection form. String == compares values, so a null sConnString
            // does not count as empty here.
            if( "" == sConnString  ||  "" == GetLastConnectionName() ) 
            {
                    ConnectionList list = new ConnectionList();
                    // The list receives the caller's name and credentials, but only the
                    // credentials are read back from it on OK.
                    list.m_sConnName = sConnName;

                    list.m_Username = sUserName;
                    list.m_Password = sPassword;
                    dres = list.ShowDialog();
                    if( DialogResult.OK == dres )
                    {
                        sUserName = list.m_Username;
                        sPassword = list.m_Password;
                    }
                    else
                    {
                        // Cancelling the list ends the call with the list's result, so no ref
                        // argument changes and the connection form never opens.
                        return dres;
                    }
            }
            // The connection form opens on both paths; it is seeded only with the credentials,
            // possibly updated by the list, and not with the current connection name, string or
            // namespace.
            Form1 dlg = new Form1();
            // sTitle must be non-null because its length is read; an empty string leaves the
            // form's title as it is.
            if (sTitle.Length > 0)
            {
                dlg.m_Title = sTitle;
            }
            dlg.m_Username = sUserName;
            dlg.m_Password = sPassword;
            dres = dlg.ShowDialog();
            // The five ref arguments are overwritten only on OK; any other result leaves them as
            // they were after the list step, so the username and password may already hold values
            // chosen in the list.
            if (DialogResult.OK == dres) 
            {
                sConnName = dlg.m_sConnName;
                sConnString = dlg.ConnectionString;
                sNameSpace = dlg.m_sNamespace;

                sUserName = dlg.m_Username;
                sPassword = dlg.m_Password;
            }
            // The result returned is the connection form's, not the list's.
            return dres;
        }
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //  Registry operations
        //
        ///////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Maintains registry
        /// </summary>
        /// <param name="bwrite">Whether to write.</param>
        /// <param name="bUser">Whether user or local machine. </param>
        public static RegistryKey openserverkey( bool bwrite, bool bUser )
        {
            RegistryKey Key = null ;
            // For the current user, writing uses CreateSubKey, which opens the Servers key or
            // creates it when absent, while reading uses OpenSubKey, which yields null when
            // absent.
            if ( bUser )
            {
                if (bwrite)
                {
                    Key = Registry.CurrentUser.CreateSubKey("Software\\InterSystems\\Cache\\Servers") ;
                    // Only a null result from the first path triggers the Wow6432Node fallback; an
                    // exception from the first call is not caught and reaches the caller.
                    if ( null == Key )
                        Key = Registry.CurrentUser.CreateSubKey("Software\\Wow6432Node\\InterSystems\\Cache\\Servers") ;
                }
                else
                {
                    Key = Registry.CurrentUser.OpenSubKey("Software\\InterSystems\\Cache\\Servers") ;
                    if ( null == Key )
                        Key = Registry.CurrentUser.OpenSubKey("Software\\Wow6432Node\\InterSystems\\Cache\\Servers") ;
                }
            }
            else
            {
                // Under the local machine hive the key is only opened, never created, with write
                // access when bwrite is set; if neither path exists, null is returned and callers
                // treat that as nothing stored.
                Key = Registry.LocalMachine.OpenSubKey("Software\\InterSystems\\Cache\\Servers" , bwrite) ;
                if ( null == Key )
                    Key = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\InterSystems\\Cache\\Servers" , bwrite) ;
            }
            return Key;
        }
        /// <summary>
        /// Same lookup as openserverkey, but for one connection's subkey below Servers. Under
        /// HKEY_LOCAL_MACHINE a missing connection subkey is never created, so the local machine
        /// setters further down write nothing for a connection that AddConnToRegistry has not
        /// registered.
        /// </summary>
        public static RegistryKey openserversubkey( string subkey, bool bwrite, bool bUser )
        {
            RegistryKey Key = null ;
            if ( bUser )
            {
                if (bwrite)
                {
                    Key = Registry.CurrentUser.CreateSubKey("Software\\InterSystems\\Cache\\Servers\\" + subkey) ;
                    if ( null == Key )
                        Key = Registry.CurrentUser.CreateSubKey("Software\\Wow6432Node\\InterSystems\\Cache\\Servers\\" + subkey) ;
                }
                else
                {
                    Key = Registry.CurrentUser.OpenSubKey("Software\\InterSystems\\Cache\\Servers\\" + subkey) ;
                    if ( null == Key )
                        Key = Registry.CurrentUser.OpenSubKey("Software\\Wow6432Node\\InterSystems\\Cache\\Servers\\" + subkey) ;
                }
            }
            else
            {
                Key = Registry.LocalMachine.OpenSubKey("Software\\InterSystems\\Cache\\Servers\\" + subkey , bwrite) ;
                if ( null == Key )
                    Key = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\InterSystems\\Cache\\Servers\\" + subkey , bwrite) ;
            }
            return Key;
        }
        /// <summary>
    /// Last Connection Name
    /// </summary>
        public static string GetLastConnectionName()
        {
            // A missing Servers key and a missing value both yield "", which InvokeDialog treats
            // as no last connection.
            RegistryKey Key = openserverkey ( false , true );
            if ( null == Key )
                return "";
            string sName = Key.GetValue("Last Server Name", "").ToString();
            return sName;
        }
        public static void SetLastConnectionName(string sName)
        {
            // Writing under the current user creates the Servers key when needed; a null key turns
            // the call into a silent no-op.
            RegistryKey Key = openserverkey ( true , true );
            if ( null == Key )
                return ;
            Key.SetValue("Last Server Name" , sName);
        }
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      GetLastNSProjec
        //
        ///////////////////////////////////////////////////////////////////////////////////
        public static void GetLastNSProjec( string sName , ref string sNamespace , ref string sProject  )
        {
            // If the per-user subkey is absent, both ref arguments keep their incoming values,
            // while a value missing inside an existing key sets that argument to "". Read errors
            // are swallowed, so an error on the second read leaves sNamespace updated and sProject
            // unchanged.
            RegistryKey Key = openserversubkey ( sName , false, true);
            if (null != Key)
            {
                try
                {
                    sNamespace  = Key.GetValue("Last Namespace", "").ToString();
                    sProject    = Key.GetValue("Last Project", "").ToString();
                }
                catch
                {
                }
            }
        }
        public static void SetLastNSProjec( string sName , string sNamespace , string sProject  )
        {
            // Creates the per-user subkey for sName when missing; "Last Namespace" here is the
            // same value that GetLastNamespace and SetLastNamespace use.
            RegistryKey Key = openserversubkey ( sName , true, true);
            if (null != Key)
            {
                Key.SetValue("Last Namespace" , sNamespace);
                Key.SetValue("Last Project" , sProject);
            }
        }

        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      Deletes a connection from the registry
        //
        ///////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Deletes connection from Registry.
        ///</summary>
        ///<param name="ConnName">Name of connection</param>
        public static void DeleteConnFromRegistry(string ConnName)
        {
            // Only the shared definition under HKEY_LOCAL_MACHINE is removed; per-user values
            // stored under the same name in HKEY_CURRENT_USER remain.
            RegistryKey Key = openserverkey ( true , false ) ;
            if ( null == Key )
                return ;
            foreach (string s in Key.GetSubKeyNames())
            {
                // CompareTo is a case-sensitive, culture-aware comparison, so ConnName must match
                // the stored spelling; only the first match is deleted and the loop stops there.
                if (s.CompareTo(ConnName) == 0)
                {
                    Key.DeleteSubKey(s);
                    break;
                }
            }
        }
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      adds a connection to the registry
        //
        ///////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Adds connection to registry.
        /// </summary>
        /// <param name="ConnName">Name of connection</param>
        /// <param name="ipAdress"> IP address</param>
        /// <param name="PortNo">Port number</param>
        public static void AddConnToRegistry(string ConnName, string ipAdress, string PortNo)
        {
            // Needs an existing Servers key under the local machine hive that can be opened for
            // writing; otherwise nothing is written.
            RegistryKey Key = openserverkey ( true , false ) ;
            if ( null == Key )
                return ;
            // CreateSubKey returns the existing key when the name is already registered, so a
            // repeat call overwrites Address and Port and keeps the connection's other values,
            // such as Telnet or Comment.
            RegistryKey subKey = Key.CreateSubKey(ConnName);
            subKey.SetValue("Address", ipAdress) ;
            subKey.SetValue("Port", PortNo);
    
        }
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      Gets the connectionstring for a perticular connection
        //
        ///////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Gets connection string
        /// </summary>
        /// <param name="sName">Connection name based on the registry.</param>
        /// <returns>Returns connection string based on registry only.</returns>
        public static string GetConnectionString(string sName)
        {
            string ConnStr = "" ;

            // Connection definitions are read only from HKEY_LOCAL_MACHINE.
            RegistryKey subKey = openserversubkey ( sName , false , false ) ;
            if ( null == subKey)
            { // just in case someone has deleted local
                string cn = sName ;
                cn = cn.ToLower() ;
                if ( cn.CompareTo( "local" ) == 0 )
                {
                    AddConnToRegistry ( sName , "127.0.0.1" , "1972" );
                    ConnStr = "cn_iptcp:127.0.0.1[1972]:";
                }
                return ConnStr;
            }
            ConnStr = "cn_iptcp:";
            ConnStr += subKey.GetValue("Address","");
            ConnStr += "[";
            ConnStr += subKey.GetValue("Port","");
            ConnStr += "]:";
            return ConnStr ;
        }
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      Gets the name of connection based on connection string
        //
        ///////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Gets the connection of name   
        /// </summary>
        /// <param name="sConStr">Connection String </param>
        /// <param name="sName">Connection name.</param>
        public static bool GetNameOfConnection(string sConStr, ref string sName)
        {
            // sName is set to "" and false is returned when the local machine Servers key is
            // missing or no connection matches.
            RegistryKey Key = openserverkey ( false , false ) ;
            if ( null == Key )
            {
                sName = "";
                return false ;
            }
            // Both sides are lowercased, so matching ignores case; sConStr must be non-null.
            string incoming = sConStr.ToLower() ;
            int index = incoming.IndexOf(":") ;
            if ( -1 != index ) 
            {
                index = incoming.IndexOf( ":" , index += 1) ;
            }
            if (-1 != index )
            {
                incoming = incoming.Remove ( index + 1 , incoming.Length - index -1 );
            }
            // The string of each registered connection is rebuilt with GetConnectionString and
            // compared; the first equal one, in GetSubKeyNames order, wins.
            foreach (string s in Key.GetSubKeyNames())
            {
                string Val = GetConnectionString ( s ) ;
                Val = Val.ToLower();
                if ( Val.CompareTo(incoming) == 0 )
                {
                    sName = s ;
                    return true ;
                }
            }
            sName = "" ;
            return false;
        }
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      Get/Set registry value for username
        //
        ///////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Gets or sets Username value of connection based on registry.
        /// </summary>
        public static string GetUserName()
        {
            // An empty or missing value, a missing key or any read error all yield "_system".
            RegistryKey Key =openserverkey ( false , true );  
            string Username = "" ;
            try{
                if ( null != Key )
                {
                    Username = Key.GetValue("User Name", "").ToString();
                }
                if ( Username.Length== 0)
                {
                    Username = "_system"  ;
                }

            }catch
            {
                Username = "_system"  ;
            }
            return Username;
        }

        public static void SetUserName(string sName) 
        {
            // A null key skips the write and write errors are swallowed, so callers get no sign
            // when the name was not stored.
            RegistryKey Key =openserverkey ( true , true );  
            if ( null != Key )
            {
                try
                {
                    Key.SetValue("User Name", sName);
                }
                catch
                {
                }
            }
        }

        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      Get/Set registry value for Telnet Port
        //
        ///////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Get's Telnet port value of connection based on registry. 
        /// </summary>
        public static string GetTelnetPort(string sConnectionName, string sDefault)
        {
            // The Telnet, Comment, AuthenticationMethod, ConnectionSecurityLevel, ServerType and
            // ServicePrincipalName getters all work alike: they read from the connection's local
            // machine subkey, return sDefault when the subkey or value is missing or the read
            // throws, and pass the value through ToString, so a non-string registry value comes
            // back as text.
            string Port = sDefault ;
            RegistryKey Key =openserversubkey ( sConnectionName , false , false );  

            if ( null != Key )
            {
                try{
                    Port = Key.GetValue("Telnet", sDefault).ToString();
                }catch
                {
                }
            }
            return Port;
        }
        public static void SetTelnetPort(string sConnectionName, string sPort)
        {
            // These setters open the connection subkey under the local machine hive without
            // creating it, so they only update a connection that AddConnToRegistry has registered.
            RegistryKey Key =openserversubkey ( sConnectionName , true , false );  
            if ( null != Key )
            {
                Key.SetValue("Telnet", sPort);
            }
        }
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      Get/Set registry value for Comment
        //
        ///////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Gets comment value of connection based on registry.
        /// </summary>
        public static string GetComment(string sConnectionName, string sDefault)
        {
            RegistryKey Key =openserversubkey ( sConnectionName , false , false );   
            string result = sDefault ;

            if ( null != Key )
            {
                try{
                    result = Key.GetValue("Comment", sDefault).ToString();
                }catch
                {
                }
            }
            return result;
        }
        public static void SetComment(string sConnectionName, string sComment)
        {

            RegistryKey Key =openserversubkey ( sConnectionName , true , false );  
            if ( null != Key )
            {
                Key.SetValue("Comment", sComment);
            }
        }
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      Get/Set registry value for AuthenticationMethod
        //
        ///////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Gets authentication method value of connection based on registry.
        /// </summary>
        public static string GetAuthenticationMethod(string sConnectionName, string sDefault)
        {
            string AuthenticationMethod = sDefault;
            RegistryKey Key =openserversubkey ( sConnectionName , false , false );

            if ( null != Key )
            {
                try{
                    AuthenticationMethod = Key.GetValue("AuthenticationMethod", sDefault).ToString();
                }
                catch{}
            }
            return AuthenticationMethod;
        }
        public static void SetAuthenticationMethod(string sConnectionName, string sVal)
        {
            RegistryKey Key =openserversubkey ( sConnectionName , true , false );
            if ( null != Key )
            {
                Key.SetValue("AuthenticationMethod", sVal);
            }
        }
        //
        // ConnectionSecurityLevel
        //
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      Get/Set registry value for ConnectionSecurityLevel
        //
        ///////////////////////////////////////////////////////////////////////////////////
        public static string GetConnectionSecurityLevel(string sConnectionName, string sDefault)
        {
            string ConnectionSecurityLevel = sDefault ;
            RegistryKey Key =openserversubkey ( sConnectionName , false , false );
            if ( null != Key )
            {
                try{
                    ConnectionSecurityLevel = Key.GetValue("ConnectionSecurityLevel", sDefault).ToString();
                }catch
                {
                }
            }
            return ConnectionSecurityLevel;
        }
        public static void SetConnectionSecurityLevel(string sConnectionName, string sVal)
        {
            RegistryKey Key =openserversubkey ( sConnectionName , true , false );
            if ( null != Key )
            {
                Key.SetValue("ConnectionSecurityLevel", sVal);
            }
        }
        //
        // ServerType
        //
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      Get/Set registry value for ServerType
        //
        ///////////////////////////////////////////////////////////////////////////////////
        public static string GetServerType(string sConnectionName, string sDefault)
        {
            string ServerType = sDefault ;
            RegistryKey Key =openserversubkey ( sConnectionName , false , false );
            if ( null != Key )
            {
                try{
                    ServerType = Key.GetValue("ServerType", sDefault).ToString();
                }catch
                {
                }
            }
            return ServerType;
        }
        public static void SetServerType(string sConnectionName, string sVal)
        {
            RegistryKey Key =openserversubkey ( sConnectionName , true , false );
            if ( null != Key )
            {
                Key.SetValue("ServerType", sVal);
            }
        }
        //
        // ServicePrincipalName
        //
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      Get/Set registry value for ServicePrincipalName
        //
        ///////////////////////////////////////////////////////////////////////////////////
        public static string GetServicePrincipalName(string sConnectionName, string sDefault)
        {
            string ServicePrincipalName = sDefault ;
            RegistryKey Key =openserversubkey ( sConnectionName , false , false );
            if ( null != Key )
            {
                try{
                    ServicePrincipalName = Key.GetValue("ServicePrincipalName", sDefault).ToString();
                }catch
                {
                }
            }
            return ServicePrincipalName;
        }
        public static void SetServicePrincipalName(string sConnectionName, string sVal)
        {
            RegistryKey Key =openserversubkey ( sConnectionName , true , false );
            if ( null != Key )
            {
                Key.SetValue("ServicePrincipalName", sVal);
            }
        }
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      Get/Set registry value for Server Username
        //
        ///////////////////////////////////////////////////////////////////////////////////
        public static void SetServerUsername(string sConnectionName, string sName) 
        {
            // The server user name, password and last namespace are per user: they live in a
            // subkey of the same name under HKEY_CURRENT_USER, which the write path creates on
            // demand.
            RegistryKey Key =openserversubkey ( sConnectionName , true , true );  
            if ( null != Key )
            {
                Key.SetValue("Server User Name", sName);
            }
        }
        public static string GetServerUsername(string sConnectionName, string sDefault)
        {
            RegistryKey Key =openserversubkey ( sConnectionName , false , true );  
            string result = sDefault ;
            if ( null != Key )
            {
                try{
                    result = Key.GetValue("Server User Name", sDefault).ToString();
                }catch
                {
                }
            }
            return result;
        }
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      Get/Set registry value for Server Password
        //
        ///////////////////////////////////////////////////////////////////////////////////
        public static void SetServerPassword(string sConnectionName, string sName) 
        {
            string sEncryped ;
            RegistryKey Key =openserversubkey ( sConnectionName , true , true );  
            // An empty password is stored as the empty string without encryption, because Encrypt
            // reports failure for empty input.
            if( "" == sName ) 
            {
                Key.SetValue("Server Password", sName);
                return;
            }

            // A non-empty password is stored only as the Base64 text returned by PwdMgr.Encrypt;
            // if encryption fails or the key is null, the value already stored stays unchanged.
            if ( InterSystems.Security.PwdMgr.Encrypt( sName , out sEncryped ) && null != Key )
            {
                Key.SetValue("Server Password", sEncryped);
            }

        }
        public static string GetServerPassword(string sConnectionName, string sDefault)
        {
            // Reads the same per-user subkey that SetServerPassword writes, so each Windows user
            // keeps a separate password for the same connection.
            RegistryKey Key = openserversubkey(sConnectionName, false, true);
            string sResult = sDefault;
            if (null != Key)
            {
                try
                {
                    sResult = Key.GetValue("Server Password", sDefault).ToString();
                }
                catch
                {
                }
            }
            string sDecryped;
            // On successful decryption the plaintext is returned. An empty value, or a value that
            // Unprotect rejects, makes Decrypt return false, and the stored text or sDefault is
            // returned unchanged.
            if (InterSystems.Security.PwdMgr.Decrypt(sResult, out sDecryped))
            {
                return sDecryped;
            }
            return sResult;
        }
        ///////////////////////////////////////////////////////////////////////////////////
        //
        //      Get/Set registry value for Last Namespace
        //
        ///////////////////////////////////////////////////////////////////////////////////
        public static string GetLastNamespace(string sConnectionName, string sDefault)
        {
            // Reads the same per-user "Last Namespace" value that GetLastNSProjec reads together
            // with "Last Project".
            RegistryKey Key =openserversubkey ( sConnectionName , false , true );   
            string result = sDefault ;
            if ( null != Key )
            {
                try{
                    result = Key.GetValue("Last Namespace", sDefault).ToString();
                }catch
                {
                }
            }
            return result;
        }
        public static void SetLastNamespace(string sConnectionName, string sVal)
        {

            RegistryKey Key =openserversubkey ( sConnectionName , true , true );  
            if ( null != Key )
            {
                Key.SetValue("Last Namespace", sVal);
            }
        }
        /// <summary>
        /// Shows the login dialog for a connection
        /// </summary>
        /// <param name="sConnectionName">Name of connection</param>
        /// <param name="sUsername">Username entered in the dialog.</param>
        /// <param name="sPassword">Password entered in the dialog.</param>
        /// <returns>Returns true if the dialog was confirmed.</returns>
        public static bool LoginDialog(string sConnectionName, ref string sUsername, ref string sPassword) 
        {
            // The login form is shown modally; on any result other than OK, the ref arguments keep
            // their incoming values.
            Login dlg = new Login(sConnectionName);
            DialogResult dres = dlg.ShowDialog();
            if( DialogResult.OK == dres ) 
            {
                sUsername = dlg.m_Username ;
                sPassword = dlg.m_Password;
                return true ;
            }
            return false ;
        }
    }

    /// <summary>
    /// Pairs an object to display with a second object kept alongside it; ToString forwards to
    /// Item, so Item must be non-null, while Tag is stored but has no accessor here.
    /// </summary>
    internal class TaggedItem
    {
        private object Item ;
        private object Tag ;

        internal TaggedItem( object Item , object Tag )
        {
            this.Item = Item;
            this.Tag = Tag ;
        }
        public override string ToString()
        {
            return Item.ToString();
        }
     }
    public class ConnectionNet
    {
        /// <summary>
        /// The constructor is internal, so only code in this assembly can create instances.
        /// </summary>
        internal ConnectionNet()
        {
        }
        internal void ConnectionDialog()
        {
            // The connection form's result and field values are discarded, so nothing chosen in it
            // reaches the caller.
            Form1 dlg = new Form1();
            dlg.ShowDialog() ;
        }
    }
}
