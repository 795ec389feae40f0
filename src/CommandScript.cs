/*
 * Loads a text script of command lines and runs them over an open connection pool, logging each
 * step in a LogForm window. The constructor reads the file once, taking the first "@title " line
 * as the menu title and keeping every other line trimmed. Execute handles the lines in file order.
 * "@put" and "@get" copy files over SCP, "@local" starts a local process, and any other line goes
 * to the remote shell, which is then read until the prompt appears. A failing line logs its
 * exception message and the next line still runs.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;

namespace RemoteMiniCommander
{
    public class CommandScript
    {
        private LogForm _log;
        /// <summary>
        /// Script lines in file order, each trimmed. Empty lines stay in the list and are sent to
        /// the remote shell as blank commands.
        /// </summary>
        private List<string> _lines = new List<string>();
        private string _title = "";

        /// <summary>
        /// A missing file leaves the script with no lines and an empty title.
        /// </summary>
        public CommandScript(string fileName)
        {
            if (File.Exists(fileName))
            {
                _lines.Clear();

                StreamReader sr = new StreamReader(fileName, Encoding.UTF8);
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    // The test ignores case and needs a space after the keyword, so "@TITLE
                    // Backup" sets the title to "Backup", while a bare "@title" stays a script
                    // line.
                    if (line.Trim().ToLower().StartsWith("@title ") && _title.Equals(""))
                        _title = line.Trim().Substring(7).Trim();
                    else
                        _lines.Add(line.Trim());
                }
                if (sr != null) sr.Close();
            }

            return;
        }

        public void Execute(ConnectionPool pool)
        {
            // The shell is fetched once, and that one stream serves every remote line, so shell
            // state such as the current directory carries from one line to the next.
            var shell = pool.getShell();
            // Each Execute call opens a new log window, which this class never closes.
            _log = new LogForm();
            _log.Show();

            foreach (string line in _lines)
            {
                _log.log(" ----- Start: " + line + " ----- ");
                try
                {

                    // put command
                    if (line.ToLower().StartsWith("@put "))
                    {
                        // get arguments
                        var rx = new Regex("\".+?\"|[^ ]+");
                        // A quoted token keeps its spaces: "@put "C:\My Files\a.txt" /tmp/a.txt"
                        // gives from C:\My Files\a.txt (quotes trimmed) and to /tmp/a.txt. Tokens
                        // after the second are ignored.
                        var mc_args = rx.Matches(line.Substring(5).Trim());
                        string from = mc_args.Count > 0 ? mc_args[0].Value.Trim('"') : "";
                        string to = mc_args.Count > 1 ? mc_args[1].Value.Trim('"') : "";
                        // A missing source or target throws, the catch below logs the message, and
                        // the Finish marker for this line is not written.
                        if (from.Trim().Equals("") || to.Trim().Equals(""))
                            throw new Exception("Incorrect parameters for file put command.");

                        // put on remote host
                        pool.getScp().Upload(new FileInfo(from), to);

                        // display success message
                        _log.log("Success put file from '" + from + "' to '" + to + "'");
                    }

                    // get command
                    else if (line.ToLower().StartsWith("@get "))
                    {
                        // get arguments
                        var rx = new Regex("\".+?\"|[^ ]+");
                        var mc_args = rx.Matches(line.Substring(5).Trim());
                        string from = mc_args.Count > 0 ? mc_args[0].Value.Trim('"') : "";
                        string to = mc_args.Count > 1 ? mc_args[1].Value.Trim('"') : "";
                        if (from.Trim().Equals("") || to.Trim().Equals(""))
                            throw new Exception("Incorrect parameters for file get command.");

                        // get from remote host
                        pool.getScp().Download(from, new FileInfo(to));

                        // display success message
                        _log.log("Success get file from '" + from + "' to '" + to + "'");
                    }

                    // local command execute
                    else if (line.ToLower().StartsWith("@local "))
                    {
                        // get arguments
                        var rx = new Regex("\".+?\"|[^ ]+");
                        var mc_args = rx.Matches(line.Substring(7).Trim());
                        // Only the program path has its quotes trimmed. The other tokens are
                        // joined back with their quotes, so "@local notepad "a b.txt"" passes "a
                        // b.txt" still quoted.
                        string file = mc_args[0].Value.Trim('"');
                        string args = "";
                        for (int i = 1; i < mc_args.Count; i++)
                            args += " " + mc_args[i];

                        // execute
                        Process p = Process.Start(file, args.Trim());
                        // Blocks until the process exits, so the next script line waits for it.
                        p.WaitForExit();
                        p.Dispose();
                    }

                    // remote command execute
                    else
                    {
                        // send line to remote command line
                        shell.WriteLine(line);
                        // Gives the remote side a second to start answering before any output is
                        // read.
                        System.Threading.Thread.Sleep(1000);

                        // read logging output
                        string output = "";
                        do
                        {
                            var res = shell.Expect(new Regex(".+", RegexOptions.Singleline), Program._promptTimeout);
                            // No output for Program._promptTimeout, or a closed shell, fails the
                            // line; its output so far goes into the logged message.
                            if (res == null) throw new Exception(output + Environment.NewLine + "No prompt from the remote command.");
                            output += res;
                            // Lets the UI thread handle pending messages, such as repainting the
                            // log, between reads.
                            Application.DoEvents();
                        }
                        // Stops when the prompt ends the output or sits one character before its
                        // end, which allows a single trailing character such as a space. With prompt
                        // "#", output "root@h:~# " or "root@h:~#" ends the loop.
                        while (output == "" || !output.EndsWith(pool.PromptChar) &&
                            (output.Length - pool.PromptChar.Length - 1 < 0 ||
                            output.Substring(output.Length - pool.PromptChar.Length - 1, pool.PromptChar.Length) != pool.PromptChar));

                        // clear response and shot result
                        _log.log(output);
                    }

                    _log.log(" ----- Finish: " + line + " ----- ");
                }
                catch (Exception ex)
                {
                    // Only the message is logged, and the loop moves on to the next line.
                    _log.log(ex.Message);
                }
            }

            // Reached once every line has been tried, whatever failed along the way.
            _log.setCloseEnable(true);
        }

        public string getTitle()
        {
            return _title;
        }
    }
}
