/*
 * Drives the connection dialog through CConnectionsInterface.InvokeDialog against the registry,
 * with a Driver timer clicking through each form. Field initializers record, for both registry
 * roots, the first part of the Servers path not yet present, and the constructor stores the
 * per-user "Last Server Name" and "User Name" values. Dispose uses these records to delete either
 * the keys that did not exist before or only this test's server entry, and to put the two values
 * back. Each test registers a uniquely named server, starts a Driver and calls InvokeDialog, which
 * blocks while its forms run. The Driver is then disposed before the test checks the forms seen
 * and the values returned.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using InterSystems.Data.IRISClient;
using Microsoft.Win32;
using Xunit;

namespace InterSystems.Tests
{
    /// <summary>
    /// The connection dialog (CConnectionsInterface, ConnectionList, Login, Form1) on Mono's registry,
    /// driven as a user would from a timer on the dialog's thread. Each test saves its own server
    /// and removes it after, restoring the per-user values the dialog writes.
    /// </summary>
    [Collection("server")]
    public class DialogTests : IDisposable
    {
        /// <summary>
        /// Path used under both LocalMachine and CurrentUser; FirstMissing, Clean and Dispose all
        /// walk or open it.
        /// </summary>
        const string Servers = @"Software\InterSystems\Cache\Servers";
        readonly StandInServerFixture f;
        // Mono's registry gives key names back in lower case; the dialog finds them by any case.
        readonly string name = "DialogTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Field initializers run before the constructor body, so these name the first key that was
        /// missing before anything here or in the dialog created one, or null when the whole path
        /// already existed.
        /// </summary>
        readonly string machineCreated = FirstMissing(Registry.LocalMachine), userCreated = FirstMissing(Registry.CurrentUser);
        /// <summary>
        /// Values as they were before the test; null when the key or value was absent, which
        /// Restore turns into a delete.
        /// </summary>
        readonly object lastServer, userName;

        public DialogTests(StandInServerFixture f)
        {
            this.f = f;
            // The machine-wide Servers key is the installer's; AddConnToRegistry only opens it.
            Registry.LocalMachine.CreateSubKey(Servers).Close();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Servers))
            {
                // OpenSubKey returns null when the user key is missing, so the ?. operator leaves
                // both saved values null.
                lastServer = k?.GetValue("Last Server Name");
                userName = k?.GetValue("User Name");
            }
        }

        [Fact]
        public void PickServerLoginAndNamespace_GivesConnectionString()
        {
            // Registered with the fixture's port, so the connection string the dialog builds
            // reaches the live server.
            CConnectionsInterface.AddConnToRegistry(name, "127.0.0.1", f.Port.ToString());
            string connName = name, connString = "", ns = "", user = "", password = "";
            // A single action handles the whole chain of dialogs, so it branches on the form's
            // type: ConnectionList, then Login, then Form1.
            var driver = new Driver(form =>
            {
                if (form is ConnectionList)
                    Field<Button>(form, "btnOK").PerformClick();   // the connection named is preselected
                else if (form is Login)
                {
                    Field<TextBox>(form, "edtUsername").Text = "_SYSTEM";
                    Field<TextBox>(form, "edtPassword").Text = "SYS";
                    Field<Button>(form, "btnOK").PerformClick();
                }
                else if (form is Form1)
                {
                    Field<ListBox>(form, "listNamespace").SelectedItem = "USER";
                    Field<Button>(form, "btnOK").PerformClick();
                }
            });

            // InvokeDialog shows its forms on this thread; the Driver's Windows Forms timer ticks
            // from their message loop, which is how the action runs while this call blocks.
            DialogResult result = CConnectionsInterface.InvokeDialog(ref connName, ref connString, ref ns, ref user, ref password);

            // Disposed before the assertions, so the timer stops even when an assertion fails.
            driver.Dispose();
            Assert.Equal(new[] { "ConnectionList", "Login", "Form1" }, driver.Seen);
            Assert.Equal(DialogResult.OK, result);
            // Compared ignoring case because the registry may return the key name in another case.
            Assert.Equal(name, connName, ignoreCase: true);
            Assert.Equal("USER", ns);
            Assert.Equal("Server = 127.0.0.1; Port = " + f.Port + "; Namespace = USER; User ID = _SYSTEM; Password = SYS", connString);
            // Opening the connection shows the string works, not just that its text matches.
            using (var conn = new IRISConnection(connString))
            {
                conn.Open();
                Assert.Equal(System.Data.ConnectionState.Open, conn.State);
            }
        }

        [Fact]
        public void LastServer_OpensNamespacesDirectlyWithStoredUserAndPassword()
        {
            CConnectionsInterface.AddConnToRegistry(name, "127.0.0.1", f.Port.ToString());
            CConnectionsInterface.SetServerUsername(name, "_SYSTEM");
            CConnectionsInterface.SetServerPassword(name, "SYS");
            CConnectionsInterface.SetLastNamespace(name, "USER");
            // With a last connection, user name, password and namespace all stored, the dialog
            // skips ConnectionList and Login and opens Form1 at once.
            CConnectionsInterface.SetLastConnectionName(name);
            string connName = name, connString = CConnectionsInterface.GetConnectionString(name), ns = "", user = "", password = "";
            // the last namespace is preselected: OK alone accepts it
            var driver = new Driver(form => Field<Button>(form, "btnOK").PerformClick());

            DialogResult result = CConnectionsInterface.InvokeDialog(ref connName, ref connString, ref ns, ref user, ref password);

            driver.Dispose();
            Assert.Equal(new[] { "Form1" }, driver.Seen);
            Assert.Equal(DialogResult.OK, result);
            Assert.Equal("Server = 127.0.0.1; Port = " + f.Port + "; Namespace = USER; User ID = _SYSTEM; Password = SYS", connString);
            // The password comes back as plain text through the ref parameter, while the registry
            // holds a different value.
            Assert.Equal("SYS", password);
            // The raw stored value is read to check that SetServerPassword did not store the
            // password as given.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Servers + "\\" + name))
                Assert.NotEqual("SYS", k.GetValue("Server Password"));   // kept protected
        }

        [Fact]
        public void OkWithoutNamespace_IsRefusedWithMessage()
        {
            CConnectionsInterface.AddConnToRegistry(name, "127.0.0.1", f.Port.ToString());
            CConnectionsInterface.SetServerUsername(name, "_SYSTEM");
            CConnectionsInterface.SetServerPassword(name, "SYS");
            // No SetLastNamespace call here, so Form1 opens with no namespace selected.
            CConnectionsInterface.SetLastConnectionName(name);
            string connName = name, connString = CConnectionsInterface.GetConnectionString(name), ns = "", user = "", password = "";
            string message = null;
            bool openAfter = false, okEnabled = true;
            var driver = new Driver(form =>
            {
                if (form is Form1)
                {
                    ListBox list = Field<ListBox>(form, "listNamespace");
                    // Enabled is read before the double-click, while the list still has no
                    // selection.
                    okEnabled = Field<Button>(form, "btnOK").Enabled;
                    // OK is disabled; double-clicking the list with nothing picked also asks for OK
                    typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(list, new object[] { EventArgs.Empty });
                    openAfter = form.Visible;
                    Field<Button>(form, "btnCancel").PerformClick();
                }
                else
                {
                    // The only other form this test expects is the message box; its text is read
                    // from a private field.
                    message = Field<string>(form, "msgbox_text");   // Mono's message box form
                    form.Close();
                }
            });

            DialogResult result = CConnectionsInterface.InvokeDialog(ref connName, ref connString, ref ns, ref user, ref password);

            driver.Dispose();
            Assert.False(okEnabled);
            // The expected text comes from the library's own resources, so the check follows
            // whatever that resource holds.
            Assert.Equal(new System.Resources.ResourceManager(typeof(ConnectionNet)).GetString("IDS_NAMESPACE_SELECT"), message);
            Assert.True(openAfter);
            Assert.Equal(DialogResult.Cancel, result);
            // Cancel leaves ns as it was passed in.
            Assert.Equal("", ns);
        }

        [Fact]
        public void SavedConnection_FoundByConnectionStringAndDeleted()
        {
            // This test never connects, so an address and port the fixture does not use are
            // enough; it only reads back the registry entry.
            CConnectionsInterface.AddConnToRegistry(name, "10.9.8.7", "56789");
            string found = null;

            // The stored form is lower case, in the shape cn_iptcp:host[port]:, with no namespace,
            // user or password.
            Assert.Equal("cn_iptcp:10.9.8.7[56789]:", CConnectionsInterface.GetConnectionString(name));
            // The lookup matches regardless of case and ignores the namespace, user and password
            // that follow host and port.
            Assert.True(CConnectionsInterface.GetNameOfConnection("CN_IPTCP:10.9.8.7[56789]:USER:_SYSTEM:SYS", ref found));
            Assert.Equal(name, found, ignoreCase: true);

            CConnectionsInterface.DeleteConnFromRegistry(name);
            // Once deleted, the entry reads back as an empty string instead of throwing, and the
            // lookup fails.
            Assert.Equal("", CConnectionsInterface.GetConnectionString(name));
            Assert.False(CConnectionsInterface.GetNameOfConnection("cn_iptcp:10.9.8.7[56789]:", ref found));
        }

        public void Dispose()
        {
            // Runs after each test: if the test created part of the Servers path, that whole
            // subtree is removed; otherwise only this test's server key is.
            Clean(Registry.LocalMachine, machineCreated);
            Clean(Registry.CurrentUser, userCreated);
            // When the user path was created by this test, its subtree is already gone, values
            // included, so there is nothing to restore.
            if (userCreated != null)
                return;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Servers, true))
            {
                Restore(k, "Last Server Name", lastServer);
                Restore(k, "User Name", userName);
            }
        }

        void Clean(RegistryKey root, string created)
        {
            if (created != null)
            {
                root.DeleteSubKeyTree(created, false);
                return;
            }
            // The false flag tolerates an entry that is already gone, as it is after
            // SavedConnection_FoundByConnectionStringAndDeleted.
            using (RegistryKey k = root.OpenSubKey(Servers, true))
                k.DeleteSubKeyTree(name, false);
        }

        static void Restore(RegistryKey k, string value, object saved)
        {
            // Passing false lets DeleteValue ignore a value that never existed.
            if (saved == null) k.DeleteValue(value, false);
            else k.SetValue(value, saved);
        }

        /// <summary>The first key along the Servers path that does not stand yet (null: all stand).</summary>
        static string FirstMissing(RegistryKey root)
        {
            string path = "";
            foreach (string part in Servers.Split('\\'))
            {
                // Tries Software, then Software\InterSystems, and so on; the first one that cannot
                // be opened is returned, and deleting it later removes everything below it.
                path = path.Length == 0 ? part : path + "\\" + part;
                using (RegistryKey k = root.OpenSubKey(path))
                    if (k == null) return path;
            }
            return null;
        }

        /// <summary>
        /// Reflection with NonPublic finds private fields declared on the object's own type, not
        /// those of its base classes.
        /// </summary>
        static T Field<T>(object o, string field) =>
            (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        /// <summary>
        /// Acts once on each dialog that comes up (the topmost open form), after it has shown; the
        /// action runs from the message loop, so a dialog it opens is acted on in turn. Past the
        /// deadline it closes what is open, so a test fails rather than hangs.
        /// </summary>
        sealed class Driver : IDisposable
        {
            /// <summary>
            /// A Windows Forms timer, so Tick runs on the thread that runs the dialogs' message
            /// loop.
            /// </summary>
            readonly Timer timer = new Timer { Interval = 100 };
            /// <summary>
            /// Forms already given to the action; Add returning false keeps a form from being acted
            /// on twice across ticks.
            /// </summary>
            readonly HashSet<Form> done = new HashSet<Form>();
            /// <summary>
            /// Fixed at construction: 30 seconds for the whole InvokeDialog call, not per form.
            /// </summary>
            readonly DateTime deadline = DateTime.Now.AddSeconds(30);
            internal readonly List<string> Seen = new List<string>();

            internal Driver(Action<Form> act)
            {
                timer.Tick += (s, e) =>
                {
                    if (Application.OpenForms.Count == 0) return;
                    // OpenForms lists forms in the order they opened, so the last entry is the
                    // newest.
                    Form top = Application.OpenForms[Application.OpenForms.Count - 1];
                    // Past the deadline each tick closes the top form, acted on or not, so nested
                    // dialogs close one per tick until InvokeDialog returns.
                    if (DateTime.Now > deadline) { top.Close(); return; }
                    // A form that is not yet visible is not marked done, so a later tick tries it
                    // again.
                    if (!top.Visible || !done.Add(top)) return;
                    Seen.Add(top.GetType().Name);
                    // BeginInvoke queues the action to run from the form's message loop instead of
                    // inside Tick.
                    top.BeginInvoke(new Action(() => act(top)));
                };
                timer.Start();
            }

            public void Dispose() => timer.Dispose();
        }
    }
}
