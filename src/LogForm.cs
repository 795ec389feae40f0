using System;
using System.Windows.Forms;

namespace RemoteMiniCommander
{
    /// <summary>
    /// Log window of a running script: each message becomes a line of a read-only text box. The
    /// window refuses to close until setCloseEnable(true) is called.
    /// </summary>
    public class LogForm : Form
    {
        private TextBox _logText = new TextBox();
        private bool _closeEnable = false;

        public LogForm()
        {
            Text = Program._program + " " + Program._version + " Log";
            _logText.Multiline = true;
            _logText.ReadOnly = true;
            _logText.ScrollBars = ScrollBars.Both;
            _logText.Dock = DockStyle.Fill;
            Controls.Add(_logText);
        }

        public void log(string message)
        {
            _logText.AppendText(message + Environment.NewLine);
        }

        public void setCloseEnable(bool value)
        {
            _closeEnable = value;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            e.Cancel = !_closeEnable;
            base.OnFormClosing(e);
        }
    }
}
