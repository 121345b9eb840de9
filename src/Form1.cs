using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace HABGSync
{
    /// <summary>
    /// The sync window. It runs one SyncWorker.StartSync on a background thread, shows its status
    /// and progress, and closes itself when the sync is done, leaving the result in
    /// Program.RetVal. Hidden, it never shows.
    /// </summary>
    public partial class Form1 : Form
    {
        private SyncWorker m_worker = new SyncWorker();
        private bool m_bHidden;
        private Thread m_syncthread = null;

        public Form1(bool bHidden)
        {
            m_bHidden = bHidden;
            InitializeComponent();
        }

        protected override void SetVisibleCore(bool value)
        {
            // Hidden, the window is created but never shown, and the sync starts at once.
            if (m_bHidden)
            {
                if (!IsHandleCreated)
                {
                    CreateHandle();
                    BeginSync();
                }
                value = false;
            }
            base.SetVisibleCore(value);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            BeginSync();
        }

        private void BeginSync()
        {
            if (m_syncthread != null)
                return;
            m_syncthread = new Thread(RunSync);
            m_syncthread.IsBackground = true;
            m_syncthread.Start();
            // Hidden, there is nothing to show: a timer on a window never shown would only spin.
            if (!m_bHidden)
                timer1.Start();
        }

        private void RunSync()
        {
            m_worker.StartSync();
            // The end is handled on the window's own thread.
            BeginInvoke(new MethodInvoker(EndSync));
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            labelStatus.Text = SyncWorker.Status;
            progressBar1.Value = SyncWorker.PercentDone;
        }

        private void EndSync()
        {
            timer1.Stop();
            Program.RetVal = m_worker.RetValue;

            Close();
            if (m_bHidden)
            {
                // A hidden sync that failed opens the log, as the user saw nothing of it.
                if (Program.RetVal <= -2 && Program.RetVal >= -4)
                {
                    try
                    {
                        string log = Program.HABGSyncLog.Replace('\\', System.IO.Path.DirectorySeparatorChar);
                        // Elsewhere than Windows the desktop's opener takes the file.
                        if (Environment.OSVersion.Platform == PlatformID.Unix)
                            Process.Start("xdg-open", "\"" + log + "\"");
                        else
                            Process.Start(log);
                    }
                    catch (Exception)
                    {
                    }
                }
                // A window never shown ends no message loop by closing.
                Application.ExitThread();
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            labelStatus.Text = "Cancelling...";
            buttonCancel.Enabled = false;
            m_worker.AbortSync();
        }
    }
}
