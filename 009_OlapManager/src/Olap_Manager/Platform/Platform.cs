/*
 * Opens a Windows Forms window that starts a second copy of the same executable, passing it an
 * object key and an action as arguments, and lists that child's output and error lines as they
 * arrive. The constructor fills the action list, takes the key from the first command-line
 * argument, and sends every MessageArrived event to the window's own thread. Run builds the child
 * process, hooks its output, error and exit events, then starts it and begins reading
 * asynchronously.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Form3;

namespace Olap_Manager.Platform
{
    /// <summary>
    /// The management window: runs this program's command-line work for an object key and an
    /// action and shows the run's messages as they come.
    /// </summary>
    class Platform : Form
    {
        private TextBox txtObjectKey = new TextBox() { Dock = DockStyle.Top };
        private ComboBox cmbAction = new ComboBox() { Dock = DockStyle.Top, Text = "Application" };
        private Button btnRun = new Button() { Dock = DockStyle.Top, Text = "Run" };
        private ListBox lstMessages = new ListBox() { Dock = DockStyle.Fill };
        public event EventHandler<MyEventArgs> MessageArrived;

        public Platform()
        {
            this.Text = "Olap Manager";
            cmbAction.Items.AddRange(new object[] { "Application", "Check Sum", "Row By Row", "Duplicate Key", "Referential Integrity", "Reporter", "CreatePartitions", "ProcessPartitions", "CreateOnly", "ProcessOnly", "RefreshStructure" });
            this.Controls.AddRange(new Control[] { lstMessages, btnRun, cmbAction, txtObjectKey });
            string[] Args = Environment.GetCommandLineArgs();
            if (Args.Length > 1) txtObjectKey.Text = Args[1];
            // Output, error and exit events fire on worker threads, and WinForms controls may only
            // be touched from their own thread, so BeginInvoke queues each add onto the window's
            // thread.
            MessageArrived += (s, e) => this.BeginInvoke((Action)(() => lstMessages.Items.Add(e.Message)));
            btnRun.Click += (s, e) => Run(txtObjectKey.Text, cmbAction.Text);
        }

        public void Run(string ObjectKey, string Action)
        {
            Process oRun = new Process() { EnableRaisingEvents = true };
            // The action is quoted so that a two-word action stays one argument: key 42 with Check
            // Sum gives the arguments 42 "Check Sum".
            oRun.StartInfo = new ProcessStartInfo(Application.ExecutablePath, ObjectKey + " \"" + Action + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            DataReceivedEventHandler OnMessage = (s, e) => { if (e.Data != null) MessageArrived(this, new MyEventArgs(e.Data)); };
            oRun.OutputDataReceived += OnMessage;
            oRun.ErrorDataReceived += OnMessage;
            // WaitForExit with no timeout also waits until the asynchronous output and error reads
            // have finished, so the exit line is listed after the child's last output.
            oRun.Exited += (s, e) => { oRun.WaitForExit(); MessageArrived(this, new MyEventArgs(Action + " " + ObjectKey + " ended with exit code " + oRun.ExitCode)); };
            MessageArrived(this, new MyEventArgs(Action + " " + ObjectKey + " started"));
            // BeginOutputReadLine and BeginErrorReadLine are only valid once the process has
            // started, so they come after Start.
            oRun.Start();
            oRun.BeginOutputReadLine();
            oRun.BeginErrorReadLine();
        }
    }
}
