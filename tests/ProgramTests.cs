/*
 * Tests drive RemoteMiniCommander's Program through reflection, calling its non-public static
 * handlers and reading its static menu and tray-icon fields. ProgramFixture builds a temporary
 * working folder with icons, a four-line connections file and two scripts, makes it the working
 * directory and builds the tray menu once. All ProgramTests share that fixture and Program's
 * static state, so a test that changes the working directory, the connections file or the Connect
 * item puts it back in a finally block. Connection state is checked through the tray icon's hint
 * text and a count of established TCP connections to the test port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Web;
using System.Windows.Forms;
using Xunit;

namespace RemoteMiniCommander.Tests
{
    /// <summary>
    /// Builds Program's tray menu once, as Main does, in a temporary working folder holding the
    /// icons, a connections file and scripts. The servers in it are the test SSH server that
    /// tests/run.sh starts.
    /// </summary>
    public class ProgramFixture
    {
        /// <summary>
        /// GetType returns null if the assembly has no type of this name, and then every Call and
        /// Field throws.
        /// </summary>
        public static readonly Type Program = typeof(CommandScript).Assembly.GetType("RemoteMiniCommander.Program");
        /// <summary>
        /// Port, User and the password and key all come from the environment; with RMC_TEST_PORT
        /// unset, int.Parse in OpenSessions throws.
        /// </summary>
        public static readonly string Port = Environment.GetEnvironmentVariable("RMC_TEST_PORT");
        public static readonly string User = Environment.GetEnvironmentVariable("RMC_TEST_USER");
        /// <summary>
        /// The GUID in "N" format gives 32 hex digits without hyphens, so each fixture gets a fresh
        /// folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "rmc-test-" + Guid.NewGuid().ToString("N"));
        public readonly ContextMenuStrip Menu;

        public ProgramFixture()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "scripts"));
            // The folder name holds a space, so the @local line in a.rmc must quote this path.
            string runScript = Path.Combine(Folder, "my dir", "run.sh");
            Directory.CreateDirectory(Path.GetDirectoryName(runScript));
            CopyFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icons"), Path.Combine(Folder, "icons"));
            // The working directory is process-wide; the relative paths below and Program's own
            // reads of connections.rmc and scripts resolve against it.
            Environment.CurrentDirectory = Folder;

            // %24 is the URL-encoded "$", so these lines set the prompt to the shell's "$".
            string user = "?user=" + User + "&prompt=%24";
            // The password is URL-encoded so characters such as & or = cannot split the query
            // string.
            string pass = "&pass=" + HttpUtility.UrlEncode(Environment.GetEnvironmentVariable("RMC_TEST_PASS"));
            File.WriteAllLines("connections.rmc", new[] {
                "localhost:" + Port + user + pass,
                "localhost:" + Port + user + "&key=" + HttpUtility.UrlEncode(Environment.GetEnvironmentVariable("RMC_TEST_KEY")),
                "localhost",
                "localhost:" + Port + "?user=" + User + pass });
            // The @title line names the menu item. The one-argument @put must log a parameter
            // error. sleep 600 never returns a prompt, so the script ends with that message.
            File.WriteAllLines(Path.Combine("scripts", "a.rmc"), new[] {
                "@title Transfer and run",
                "@put \"local file.txt\" remote.txt",
                "@put remote.txt",
                "cat remote.txt",
                "PS1='rmc$'",
                "@get remote.txt \"got file.txt\"",
                "@local \"" + runScript + "\" made.txt",
                "sleep 600" });
            File.WriteAllText(Path.Combine("scripts", "b.rmc"), "uptime\n");
            File.WriteAllText(runScript, "#!/bin/sh\necho ran > \"$1\"\n");
            // WaitForExit makes sure run.sh is executable before any test runs it.
            Process.Start("chmod", "+x \"" + runScript + "\"").WaitForExit();

            // The menu is built last because it reads the files written above.
            Menu = (ContextMenuStrip)Call("getContextMenu");
        }

        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            // Only top-level files are copied; subfolders are skipped.
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }

        public static object Call(string method, params object[] args)
        {
            // A missing method gives null and a NullReferenceException; exceptions thrown inside
            // the method arrive wrapped in TargetInvocationException.
            return Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        public static T Field<T>(string name)
        {
            return (T)Program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }
    }

    public class ProgramTests : IClassFixture<ProgramFixture>
    {
        private readonly ProgramFixture _fixture;

        public ProgramTests(ProgramFixture fixture)
        {
            _fixture = fixture;
        }

        static ToolStripItemCollection SubMenu(string field)
        {
            return ProgramFixture.Field<ToolStripMenuItem>(field).DropDownItems;
        }

        static string Hint()
        {
            return ProgramFixture.Field<NotifyIcon>("_notifyIcon").Text;
        }

        // SSH sessions from this process to the test server that are still open.
        static int OpenSessions()
        {
            // GetActiveTcpConnections lists connections of the whole machine, so this counts every
            // established connection to the test port.
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(
                c => c.RemoteEndPoint.Port == int.Parse(ProgramFixture.Port) && c.State == TcpState.Established);
        }

        static void Connect(int index)
        {
            ProgramFixture.Call("ConnectClick", SubMenu("_connectItem")[index], EventArgs.Empty);
            Assert.Equal("[RMC 0.1] State: Connected to localhost:" + ProgramFixture.Port, Hint());
            // A working connect is expected to hold two TCP connections to the server.
            Assert.Equal(2, OpenSessions());
        }

        [Fact]
        public void MenuListsConnectionsAndScripts()
        {
            Assert.Equal(new[] { "Connect", "Disconnect", "Commands", "", "About", "Exit" },
                _fixture.Menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
            string server = "localhost:" + ProgramFixture.Port + " [" + ProgramFixture.User + "]";
            Assert.Equal(new[] { "1: " + server, "2: " + server, "3: localhost:22", "4: " + server },
                SubMenu("_connectItem").Cast<ToolStripItem>().Select(i => i.Text));
            Assert.Equal(new[] { "Transfer and run", "b.rmc" },
                SubMenu("_commandsItem").Cast<ToolStripItem>().Select(i => i.Text).OrderBy(t => t, StringComparer.Ordinal));
            // Item 2 is Commands, hidden while disconnected.
            Assert.False(_fixture.Menu.Items[2].Available);

            // With no scripts folder the Commands menu stays as it is.
            Environment.CurrentDirectory = Directory.CreateDirectory("no scripts").FullName;
            try
            {
                ProgramFixture.Call("addCommandsMenu", _fixture.Menu);
            }
            finally
            {
                Environment.CurrentDirectory = _fixture.Folder;
            }
            // The two script items from the fixture must still be there.
            Assert.Equal(2, SubMenu("_commandsItem").Count);
        }

        [Fact]
        public void BadConnectionLineGivesNoConnections()
        {
            FieldInfo connectItem = ProgramFixture.Program.GetField("_connectItem", BindingFlags.NonPublic | BindingFlags.Static);
            object menuItem = connectItem.GetValue(null);
            string lines = File.ReadAllText("connections.rmc");
            try
            {
                // A fresh Connect item takes the rebuild, so the shared item keeps its four
                // connections during the test.
                connectItem.SetValue(null, new ToolStripMenuItem("Connect"));
                // The second line names user with no value; the whole menu becomes one disabled
                // "No connections" item, although the first line alone is valid.
                File.WriteAllText("connections.rmc", "localhost:22?user=root\nlocalhost?user\n");
                ProgramFixture.Call("addConnectionsMenu", _fixture.Menu);
                Assert.Equal(new[] { "No connections" }, SubMenu("_connectItem").Cast<ToolStripItem>().Select(i => i.Text));
                Assert.False(SubMenu("_connectItem")[0].Enabled);
            }
            finally
            {
                File.WriteAllText("connections.rmc", lines);
                // The rebuild runs before the original item is put back.
                ProgramFixture.Call("addConnectionsMenu", _fixture.Menu);
                connectItem.SetValue(null, menuItem);
            }
        }

        [Fact]
        public void ConnectRunScriptAndDisconnect()
        {
            File.WriteAllText("local file.txt", "rmc payload");
            Connect(0);
            Assert.True(_fixture.Menu.Items[2].Available);

            ProgramFixture.Call("CommandClick",
                SubMenu("_commandsItem").Cast<ToolStripItem>().Single(i => i.Text == "Transfer and run"), EventArgs.Empty);
            // Last picks the most recently opened log window.
            LogForm log = Application.OpenForms.OfType<LogForm>().Last();
            string text = log.Controls.OfType<TextBox>().Single().Text;
            Assert.Contains("Success put file from 'local file.txt' to 'remote.txt'", text);
            Assert.Contains(" ----- Start: @put remote.txt ----- " + Environment.NewLine +
                "Incorrect parameters for file put command." + Environment.NewLine + " ----- Start: cat remote.txt", text);
            Assert.Contains(" ----- Finish: PS1='rmc$' ----- ", text);
            // Remote output arrives with its own CRLF; Environment.NewLine is what LogForm appends
            // after each message.
            Assert.Contains("cat remote.txt\r\nrmc payload", text);
            Assert.Contains(" ----- Finish: @local", text);
            Assert.EndsWith("sleep 600\r\n" + Environment.NewLine + "No prompt from the remote command." + Environment.NewLine, text);
            Assert.Equal("rmc payload", File.ReadAllText("got file.txt"));
            Assert.Equal("ran", File.ReadAllText("made.txt").Trim());
            log.Close();
            Assert.False(log.Visible);

            ProgramFixture.Call("DisconnectClick", null, EventArgs.Empty);
            Assert.Equal("[RMC 0.1] State: Disconnected", Hint());
            Assert.Equal(0, OpenSessions());
            Assert.False(_fixture.Menu.Items[2].Available);
        }

        [Fact]
        public void ConnectWithWrongPromptFailsThenWithKeyThenExit()
        {
            // The shell's "$" prompt never matches the default "#": the connect fails with the box.
            bool failed = false;
            // This Timer is the Windows Forms one and ticks through the message loop, so it runs
            // while ConnectClick waits on the modal Fail box.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Fail");
                if (box == null) return;
                failed = true;
                timer.Stop();
                box.Close();
            };
            timer.Start();
            // Index 3 is the fourth connection line, which has no prompt.
            ProgramFixture.Call("ConnectClick", SubMenu("_connectItem")[3], EventArgs.Empty);
            Assert.True(failed);
            Assert.Equal("[RMC 0.1] State: Disconnected", Hint());

            // Index 1 logs in with the key instead of the password.
            Connect(1);
            ProgramFixture.Call("ExitClick", null, EventArgs.Empty);
            // Exit must close both sessions.
            Assert.Equal(0, OpenSessions());
        }
    }
}
