/*
 * Runs a tray-only Windows Forms application that opens an SSH connection chosen from a list and
 * runs command scripts over it. Main builds the notify icon's menu from the connections file and
 * the scripts folder, then runs a message loop with no main form. Connecting opens an SCP client
 * and an SSH client with the same login, waits on a shell for the prompt, and keeps them in a
 * static ConnectionPool that CommandClick hands to a script. The static _connected flag decides,
 * through setItemsVisible, which menu items show. Busy periods start with SetActivity(true) and
 * end when setItemsVisible calls SetActivity(false).
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using Renci.SshNet.Common;

namespace RemoteMiniCommander
{
    /// <summary>
    /// Settings for one connection, parsed from a line of the connections file. PromptChar is the
    /// text that marks the end of shell output and may be longer than one character.
    /// </summary>
    public struct SshConnectionInfo
    {
        public string Hostname;
        public int Port;
        public string Username;
        public string Password;
        public string IdentityFilename;
        public string PromptChar;
    }

    static class Program
    {
        // Application info
        public const string _program = "RMC";
        public const string _version = "0.1";

        // main configs
        private const string _connectionsFile = "connections.rmc";
        /// <summary>
        /// A relative folder searched for *.rmc scripts; like the other paths, it resolves against
        /// the current working directory.
        /// </summary>
        private const string _commandsDirectory = "scripts";
        private const string _iconsDirectory = "icons";
        // longest wait for more shell output before the prompt counts as missing
        public static readonly TimeSpan _promptTimeout = TimeSpan.FromSeconds(60);

        // application icons
        static Icon _connectedIcon = new Icon(Path.Combine(_iconsDirectory, "connected.ico"));
        /// <summary>
        /// A missing icon file throws while the class initializes, so the application does not
        /// start.
        /// </summary>
        static Icon _disconnectedIcon = new Icon(Path.Combine(_iconsDirectory, "disconnected.ico"));
        static Icon _activeIcon = new Icon(Path.Combine(_iconsDirectory, "bisy_active.ico"));
        static Icon _inactiveIcon = new Icon(Path.Combine(_iconsDirectory, "bisy_inactive.ico"));

        // application interface
        static ToolStripItem _connectItem = null;
        static ToolStripItem _disconnectItem = null;
        static ToolStripItem _commandsItem = null;
        static ToolStripItem _separateItem = null;
        static NotifyIcon _notifyIcon = new NotifyIcon();
        private static ContextMenuStrip _notifyPopup = null;

        // connection pool class
        private static Dictionary<int, SshConnectionInfo> _connectionsInfo = new Dictionary<int, SshConnectionInfo>();
        /// <summary>
        /// Keys follow the order in which the script files were listed and match the Tag of each
        /// Commands submenu item.
        /// </summary>
        private static Dictionary<int, CommandScript> _commandsInfo = new Dictionary<int, CommandScript>();
        private static ConnectionPool _connectionPool = null;
        /// <summary>
        /// Kept here because the pool holds only the shell made from this client; CloseConnections
        /// disconnects it.
        /// </summary>
        private static SshClient _sshConnection = null;
        /// <summary>
        /// Decides, through setItemsVisible, which menu items show and which tray icon appears.
        /// </summary>
        private static bool _connected = false;

        // activity state thread
        private static Thread _activityThread = null;

        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The menu is built once here, so connections and scripts added later show only after
            // a restart.
            _notifyPopup = getContextMenu();
            _notifyIcon.ContextMenuStrip = _notifyPopup;
            _notifyIcon.Icon = _disconnectedIcon;
            _notifyIcon.Visible = true;

            setHint("State: Disconnected");

            // Runs the message loop without a form until ExitClick calls Application.Exit.
            Application.Run();
        }

        // generate application context menu
        static ContextMenuStrip getContextMenu()
        {
            ContextMenuStrip cms = new ContextMenuStrip();

            // Connect has no click handler of its own; addConnectionsMenu fills its dropdown with
            // one item per connection.
            _connectItem = cms.Items.Add("Connect");
            _disconnectItem = cms.Items.Add("Disconnect", null, DisconnectClick);
            _disconnectItem.Visible = _connected;
            _commandsItem = cms.Items.Add("Commands");
            _commandsItem.Visible = false;
            // Passing "-" as the text makes the item collection add a separator.
            _separateItem = cms.Items.Add("-");
            cms.Items.Add("About", null, AboutClick);
            cms.Items.Add("Exit", null, ExitClick);

            addConnectionsMenu(cms);
            addCommandsMenu(cms);

            return cms;
        }

        // generate connections menu
        static void addConnectionsMenu(ContextMenuStrip cms)
        {
            int index = 0;
            _connectionsInfo.Clear();
            if (File.Exists(_connectionsFile))
            {
                StreamReader sr = new StreamReader(_connectionsFile, Encoding.UTF8);
                while (!sr.EndOfStream)
                {
                    try
                    {
                        // analyze line
                        string line = sr.ReadLine();
                        // Adding a scheme lets UriBuilder split "srv:2222?user=root&prompt=$" into
                        // host srv, port 2222 and the query. With no port given, UriBuilder
                        // reports -1, so 22 is used.
                        UriBuilder ub = new UriBuilder("sftp://" + line);
                        SshConnectionInfo sci;
                        sci.Hostname = ub.Host;
                        sci.Port = ub.Port < 0 ? 22 : ub.Port;
                        sci.Username = "";
                        sci.Password = "";
                        sci.IdentityFilename = "";
                        sci.PromptChar = "#";
                        // Each pair is split on '=' and its value URL-decoded. Unknown names are
                        // skipped, but a known name with no '=' throws when pair[1] is read.
                        string[] query_pairs = ub.Query.TrimStart('?').Split(new char[] { '&' });
                        foreach (string query_pair in query_pairs)
                        {
                            string[] pair = query_pair.Split(new char[] { '=' });
                            switch (pair[0].ToLower())
                            {
                                case "user":
                                    sci.Username = HttpUtility.UrlDecode(pair[1]); break;
                                case "pass":
                                    sci.Password = HttpUtility.UrlDecode(pair[1]); break;
                                case "key":
                                    sci.IdentityFilename = HttpUtility.UrlDecode(pair[1]); break;
                                case "prompt":
                                    sci.PromptChar = HttpUtility.UrlDecode(pair[1]); break;
                            }
                        }
                        // index is raised here, so the title below shows a 1-based number while
                        // the Tag uses the 0-based key: the first line shows "1: srv:22" and has
                        // Tag 0.
                        _connectionsInfo.Add(index++, sci);

                        // generate sub-menu item
                        string itemTitle = index.ToString() + ": " + sci.Hostname + ":" + sci.Port +
                            (sci.Username.Trim().Equals("") ? "" : " [" + sci.Username + "]");
                        ToolStripItem item = (_connectItem as ToolStripMenuItem).DropDownItems.Add(
                            itemTitle, null, ConnectClick);
                        item.Tag = index - 1;
                    }
                    catch
                    {
                        // One bad line drops every connection read so far, empties the submenu and
                        // stops reading, so the menu shows only "No connections".
                        _connectionsInfo.Clear();
                        (_connectItem as ToolStripMenuItem).DropDownItems.Clear();
                        index = 0;
                        break;
                    }
                }
                if (sr != null) sr.Close();
            }
            if (index == 0) (_connectItem as ToolStripMenuItem).DropDownItems.Add("No connections").Enabled = false;
        }

        // generate commands menu
        static void addCommandsMenu(ContextMenuStrip cms)
        {
            DirectoryInfo dir = new DirectoryInfo(_commandsDirectory);
            // A missing scripts directory gives an empty Commands menu.
            FileInfo[] files = dir.Exists ? dir.GetFiles("*.rmc") : new FileInfo[0];

            int index = 0;

            foreach (FileInfo file in files)
            {
                // Each script is read from disk once, here. Its menu text is the "@title" value,
                // or the file name when there is none.
                CommandScript cs = new CommandScript(file.FullName);
                _commandsInfo.Add(index, cs);
                string itemTitle = cs.getTitle().Trim().Equals("") ? file.Name : cs.getTitle();
                ToolStripItem item = (_commandsItem as ToolStripMenuItem).DropDownItems.Add(
                    itemTitle, null, CommandClick);
                item.Tag = index++;
            }

            return;
        }

        // context menu handlers
        static void AboutClick(Object sender, EventArgs e)
        {
            string aboutMsg = _program + " " + _version + "\r\n\r\n" +
                "Copyright (C) 2013" + (DateTime.Now.Year == 2013 ? "" : "-" + DateTime.Now.Year.ToString()) + " Sample Author\r\n" +
                "author@mail.example\r\n" + "http://www.author.example";
            // The menu strip stays disabled while the modal box is open.
            _connectItem.GetCurrentParent().Enabled = false;
            MessageBox.Show(aboutMsg, "About", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _connectItem.GetCurrentParent().Enabled = true;
        }
        static void CloseConnections()
        {
            if (_connectionPool != null)
            {
                // Disposing the shell ends the shell channel only; the SshClient that created it
                // closes its own session.
                if (_connectionPool.getScp() != null) _connectionPool.getScp().Disconnect();
                if (_connectionPool.getShell() != null) _connectionPool.getShell().Dispose();
                if (_sshConnection != null) _sshConnection.Disconnect();
            }
            _connected = false;
            setHint("State: " + (_connected ? "Connected" : "Disconnected"));
            
            // Shows Connect again and hides Disconnect and Commands.
            setItemsVisible();
        }
        static void ExitClick(Object sender, EventArgs e)
        {
            CloseConnections();

            // Hiding the icon first takes it out of the tray before the message loop ends.
            _notifyIcon.Visible = false;
            Application.Exit();
        }

        static void ConnectClick(Object sender, EventArgs e)
        {
            setHint("State: Starting...");
            // Hides the menu and starts the blinking icon; the finally block ends this through
            // setItemsVisible.
            SetActivity(true);

            SshConnectionInfo sci;

            // The Tag is the zero-based key set in addConnectionsMenu.
            if (_connectionsInfo.TryGetValue((int)(sender as ToolStripItem).Tag, out sci))
            {
                ScpClient scpConnection = null;
                try
                {
                    setHint("State: Starting SCP...");
                    // Both clients log in with the "key" file when it is given, else with the password.
                    ConnectionInfo loginInfo = sci.IdentityFilename.Trim().Equals("") ?
                        (ConnectionInfo)new PasswordConnectionInfo(sci.Hostname, sci.Port, sci.Username, sci.Password) :
                        new PrivateKeyConnectionInfo(sci.Hostname, sci.Port, sci.Username, new PrivateKeyFile(sci.IdentityFilename));
                    // SCP connects before SSH, so if SSH fails the catch still disconnects the SCP
                    // client.
                    scpConnection = new ScpClient(loginInfo);
                    scpConnection.Connect();

                    setHint("State: Starting SSH...");
                    _sshConnection = new SshClient(loginInfo);
                    _sshConnection.Connect();

                    // Opens an interactive shell channel with terminal name "RMC Shell", all size
                    // values zero and a 1024-byte buffer.
                    _connectionPool = new ConnectionPool(sci, scpConnection, _sshConnection.CreateShellStream("RMC Shell", 0, 0, 0, 0, 1024));

                    // clear response and shot result
                    setHint("State: Starting shell...");
                    var shell = _connectionPool.getShell();
                    string output = "";
                    // Waits until the login banner ends with the prompt, or with the prompt and one
                    // more character, so the first script command is not mixed with banner text.
                    // No output for _promptTimeout, or a closed shell, fails the connect.
                    do
                    {
                        var res = shell.Expect(new Regex(".+", RegexOptions.Singleline), _promptTimeout);
                        if (res == null) throw new Exception("No prompt \"" + _connectionPool.PromptChar + "\" from the shell.");
                        output += res;
                    }
                    // The length test keeps Substring from getting a negative start when the
                    // output is shorter than the prompt plus one character. With prompt "$ " and
                    // output "x", the start would be -2, so the loop just reads more.
                    while (output == "" || !output.EndsWith(_connectionPool.PromptChar) &&
                        (output.Length - _connectionPool.PromptChar.Length - 1 < 0 ||
                        output.Substring(output.Length - _connectionPool.PromptChar.Length - 1, _connectionPool.PromptChar.Length) != _connectionPool.PromptChar));

                    _connected = true;
                    setHint("State: Connected to " + _connectionPool.Host + ":" + _connectionPool.Port);
                }
                catch (Exception ex)
                {
                    setHint("State: Error");
                    // The Connect item stays disabled while the error box is open, and the finally
                    // block re-enables it.
                    _connectItem.Enabled = false;
                    string errorMsg = "Connection failed! Check settings and retry.\n\nHost: " + sci.Hostname + 
                        "\nPort: " + sci.Port + "\nUsername: " + (sci.Username.Trim().Equals("") ? "[none]" : sci.Username) +
                        "\nIdentity File: " + (sci.IdentityFilename.Trim().Equals("") ? "[none]" : sci.IdentityFilename) + "\n\nException: " + ex.Message;
                    MessageBox.Show(errorMsg, "Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Closes the clients that were opened before the failure.
                    if (scpConnection != null) scpConnection.Disconnect();
                    if (_sshConnection != null) _sshConnection.Disconnect();
                    _connected = false;
                    setHint("State: Disconnected");
                }
                finally
                {
                    _connectItem.Enabled = true;
                    // Runs on both success and failure, showing the items for the new state and
                    // ending the busy indicator.
                    setItemsVisible();
                }
            }

            return;
        }
        static void DisconnectClick(Object sender, EventArgs e)
        {
            CloseConnections();
            setItemsVisible();
        }
        static void CommandClick(Object sender, EventArgs e)
        {
            // disable command button
            setHint("State: Running script '" + (sender as ToolStripItem).Text + "'...");
            SetActivity(true);
            CommandScript cs = null;
            // The Tag is the script's key in _commandsInfo.
            if (_commandsInfo.TryGetValue((int)(sender as ToolStripItem).Tag, out cs))
            {
                // Execute runs on this thread and lets messages through with Application.DoEvents,
                // so the menu strip stays disabled until it returns.
                _commandsItem.GetCurrentParent().Enabled = false;
                cs.Execute(_connectionPool);
                _commandsItem.GetCurrentParent().Enabled = true;
            }

            // restore button
            setItemsVisible();
            // Host and Port are read only when _connected is true; otherwise the hint just says
            // Disconnected.
            setHint("State: " + (_connected ? "Connected to " + _connectionPool.Host + ":" + _connectionPool.Port : "Disconnected"));
        }

        // active indicator thread
        static void ActivityThreadAction()
        {
            // Swaps between the two busy icons every 200 ms until SetActivity(false) aborts the
            // thread.
            while (true)
            {
                _notifyIcon.Icon = _notifyIcon.Icon == _activeIcon ? _inactiveIcon : _activeIcon;
                Thread.Sleep(200);
            }
        }
        /// <summary>
        /// True starts a blink thread and hides the menu; false restores the menu, aborts the
        /// blink thread and waits for it to end. Every true call must be matched by a false call,
        /// or the thread keeps running.
        /// </summary>
        static void SetActivity(bool value)
        {
            if (value)
            {
                // With no strip assigned, right-clicking the icon shows no menu while busy.
                _notifyIcon.ContextMenuStrip = null;
                _notifyIcon.Icon = _activeIcon;
                _activityThread = new Thread(ActivityThreadAction);
                _activityThread.Start();
            }
            else
            {
                _notifyIcon.ContextMenuStrip = _notifyPopup;
                if (_activityThread != null)
                {
                    _activityThread.Abort();
                    // Join waits for the blink loop to stop, so it cannot overwrite the icon set
                    // next.
                    _activityThread.Join();
                }
                _notifyIcon.Icon = _inactiveIcon;
            }
        }

        // methods for indication
        static void setItemsVisible()
        {
            _connectItem.Visible = !_connected;
            _disconnectItem.Visible = _connected;
            _commandsItem.Visible = _connected;
            // SetActivity sets the inactive icon, so the state icon is assigned after it.
            SetActivity(false);
            _notifyIcon.Icon = _connected ? _connectedIcon : _disconnectedIcon;
        }
        static void setHint(string message)
        {
            string hint = "[" + _program + " " + _version + "] " + message;
            // Keeps the tooltip to at most 63 characters: a 70-character hint becomes its first 60
            // characters plus "...".
            if (hint.Length > 63) hint = hint.Substring(0, 60) + "...";
            _notifyIcon.Text = hint;
        }
    }
}
