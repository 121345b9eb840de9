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
            m_syncthread = new Thread(m_worker.StartSync);
            m_syncthread.IsBackground = true;
            m_syncthread.Start();
            timer1.Start();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            labelStatus.Text = SyncWorker.Status;
            progressBar1.Value = SyncWorker.PercentDone;

            if (!m_worker.IsSyncDone())
                return;

            timer1.Stop();
            Program.RetVal = m_worker.RetValue;

            // A hidden sync that failed opens the log, as the user saw nothing of it.
            if (m_bHidden && Program.RetVal <= -2 && Program.RetVal >= -4)
            {
                try
                {
                    Process.Start(Program.HABGSyncLog);
                }
                catch (Exception)
                {
                }
            }
            Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            labelStatus.Text = "Cancelling...";
            buttonCancel.Enabled = false;
            m_worker.AbortSync();
        }
    }
}
