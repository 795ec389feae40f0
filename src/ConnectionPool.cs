/*
 * Bundles one connection's SCP client, interactive shell stream and settings so a script can reach
 * all three. Program builds it after connecting and closes the clients itself.
 */
using Renci.SshNet;

namespace RemoteMiniCommander
{
    public class ConnectionPool
    {
        private ScpClient _scpConnection;
        private ShellStream _shellConnection;
        /// <summary>
        /// Holds a copy of the struct passed in, so later changes to the caller's value are not
        /// seen here.
        /// </summary>
        private SshConnectionInfo _connectionInfo;

        public ConnectionPool(SshConnectionInfo connectionInfo, ScpClient scpConnection, ShellStream shellConnection)
        {
            _scpConnection = scpConnection;
            _shellConnection = shellConnection;
            _connectionInfo = connectionInfo;
        }

        public ScpClient getScp()
        {
            return _scpConnection;
        }

        public ShellStream getShell()
        {
            return _shellConnection;
        }

        // connection info
        public string Host
        {
            get { return _connectionInfo.Hostname; }
            // The setters discard the value, so these properties only read the stored settings.
            set { }
        }
        public int Port
        {
            get { return _connectionInfo.Port; }
            set { }
        }
        public string Username
        {
            get { return _connectionInfo.Username; }
            set { }
        }
        public string Password
        {
            get { return _connectionInfo.Password; }
            set { }
        }
        public string PromptChar
        {
            get { return _connectionInfo.PromptChar; }
            set { }
        }
    }
}
