/*
 * Refuses to run unless it is started with the single numeric argument the address book program
 * passes, then shows the sync form in normal or hidden mode and returns its exit code. The static
 * path properties hold file locations shared across the program: Logger reads HABGSyncLog and
 * IDMapper reads HABGSyncMap, so both must be assigned before those classes touch files.
 */
using System;
using System.Windows.Forms;


namespace HABGSync
{
    static class Program
    {

        /// <summary>
        /// Exit code returned from Main; it stays -1 unless something sets it while the form runs.
        /// </summary>
        static int m_retval = -1;
        static string m_HABGSyncFile = null;
        static string m_HABGSyncFile2 = null;
        static string m_HABGSyncMap = null;
        static string m_HABGSyncLog = null;
        static string m_HABGSyncOAuth2 = null;
        static string m_HABGSyncAppendLog = null;

        public static int RetVal { get { return Program.m_retval; } set { Program.m_retval = value; } }
        public static string HABGSyncFile { get { return m_HABGSyncFile; } set { m_HABGSyncFile = value; } }
        public static string HABGSyncFile2 { get { return m_HABGSyncFile2; } set { m_HABGSyncFile2 = value; } }
        public static string HABGSyncMap { get { return m_HABGSyncMap; } set { m_HABGSyncMap = value; } }
        public static string HABGSyncLog { get { return m_HABGSyncLog; } set { m_HABGSyncLog = value; } }
        public static string HABGSyncOAuth2 { get { return m_HABGSyncOAuth2; } set { m_HABGSyncOAuth2 = value; } }
        public static string HABGSyncAppendLog { get { return m_HABGSyncAppendLog; } set { m_HABGSyncAppendLog = value; } }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            bool bReqdPassed = false;
            bool bHidden = false;

            // Exactly one argument is accepted; no arguments, several arguments or a non-integer
            // all fall through to the refusal below.
            if (args.Length == 1)
            {
                int arg = 0;
                if (int.TryParse(args[0], out arg))
                {
                    if (arg == Constants.REQD_PGM_ARGUMENT || arg == Constants.REQD_PGM_ARGUMENT_HIDDEN)
                    {
                        bReqdPassed = true;
                        // The hidden value both passes the check and selects hidden mode for
                        // Form1.
                        if (arg == Constants.REQD_PGM_ARGUMENT_HIDDEN)
                        {
                            bHidden = true;
                        }
                    }
                }
            }

            if (!bReqdPassed)
            {
                MessageBox.Show("Google Sync application should only be started by the Handy program", Constants.szHandyClientAppName);
                // Returns 0 rather than RetVal, so a refused start does not report the -1 default.
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1(bHidden));
            // Application.Run blocks until the form closes, so RetVal holds whatever the run set.
            return RetVal;
        }
    }
}
